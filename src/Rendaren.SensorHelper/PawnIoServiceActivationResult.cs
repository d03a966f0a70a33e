/*
 * Carries the outcome of one service activation as values set once: whether it was attempted, a
 * status text, an optional Win32 error code and the elapsed milliseconds.
 */
namespace Rendaren.SensorHelper
{
    internal sealed class PawnIoServiceActivationResult
    {
        public PawnIoServiceActivationResult(bool attempted, string status, int? win32Error, long elapsedMilliseconds)
        {
            Attempted = attempted;
            Status = status;
            Win32Error = win32Error;
            ElapsedMilliseconds = elapsedMilliseconds;
        }

        public bool Attempted { get; private set; }
        public string Status { get; private set; }
        public int? Win32Error { get; private set; }
        public long ElapsedMilliseconds { get; private set; }
    }
}
