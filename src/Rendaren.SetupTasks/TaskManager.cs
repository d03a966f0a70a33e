/*
 * Installs, repairs, removes and inspects one scheduled launch task through an ITaskBackend, and
 * each change must first pass ITaskPolicy assertions about the task's definition and security.
 * Execute checks the action name, connects, reads the current slot once and dispatches to
 * Discover, Uninstall, Repair or Install; RemoveRetired works on a separate slot. Before each
 * change the code reconnects, re-reads the task and asserts it again, so decisions rest on the
 * latest state rather than on a cached record. Removal always goes disable, stop, wait, delete
 * through StopDelete. Registration goes through RegisterResilient, which tries several principal
 * and interface combinations and verifies the result. TaskXml builds and parses the task
 * definitions these steps compare.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;

namespace Rendaren.SetupTasks {
    /// <summary>
    /// Holds only the three injected collaborators, all readonly, so no task state carries over
    /// between calls and every method works from fresh backend reads.
    /// </summary>
    public sealed class TaskManager {
        /// <summary>
        /// Registration flags for backend.Register. MutationFlags picks create or update, and the
        /// non-staged pass ORs in the principal-ACE flag, so an update becomes 4 | 16 = 20.
        /// </summary>
        private const int TaskCreate = 2;
        private const int TaskUpdate = 4;
        private const int TaskDontAddPrincipalAce = 16;
        /// <summary>
        /// COM error that MutateAllowMissing accepts as "task vanished", but only after a fresh
        /// read confirms the slot is empty.
        /// </summary>
        private const int FileNotFoundHResult = -2147024894;
        /// <summary>
        /// State values IsRunning counts as active; StopDelete waits until neither is reported.
        /// </summary>
        private const int TaskStateQueued = 2;
        private const int TaskStateRunning = 4;
        /// <summary>
        /// RemoveRetired deletes a retired task only if its name equals this value, compared
        /// case-insensitively, and every other field check also passes.
        /// </summary>
        private const string RetiredElevatedTaskName = "LANMEVIA.RENDARENDesktop.Elevated";

        private readonly ITaskBackend backend;
        private readonly ITaskPolicy policy;
        /// <summary>
        /// May be null; Log checks for null and swallows any exception the callback throws, so
        /// logging can never change a result.
        /// </summary>
        private readonly Action<string> diagnostic;

        public TaskManager(ITaskBackend backend, ITaskPolicy policy, Action<string> diagnostic) {
            // Only backend and policy are required; a null diagnostic just disables logging.
            if (backend == null || policy == null) throw new ArgumentNullException();
            this.backend = backend;
            this.policy = policy;
            this.diagnostic = diagnostic;
        }

        /// <summary>
        /// Every exception, including a null request or an unknown action, becomes result code 1
        /// with the chained failure text. Codes 20, 21 and 22 come only from Install and Repair,
        /// and 0 means success.
        /// </summary>
        public TaskResult Execute(TaskRequest request) {
            try {
                if (request == null) throw new ArgumentNullException("request");
                if (request.Action != "Install" && request.Action != "InstallOptional" && request.Action != "Repair" && request.Action != "Uninstall" && request.Action != "Discover" && request.Action != "RemoveRetired") throw new InvalidOperationException("Unsupported fixed task action.");
                // The first connection; later steps call Reconnect again before each fresh read so
                // they never reuse a stale handle.
                backend.Connect();
                // Works on the retired slot only, so it skips the current-slot read below.
                if (request.Action == "RemoveRetired") return RemoveRetired(request);
                // Discover, Uninstall, Repair and Install all start from this one read; null means
                // no task is registered.
                TaskRecord existing = backend.Read(TaskSlot.Current);
                if (request.Action == "Discover") return Discover(existing);
                // Discover has already returned, so only Uninstall gets false here.
                bool desiredEnabled = request.Action == "Install" || request.Action == "InstallOptional" || request.Action == "Repair";
                TaskActionSpec desired = policy.ExpectedDirectAction(request, desiredEnabled);
                if (request.Action == "Uninstall") return Uninstall(request, existing, desired);
                if (request.Action == "Repair") return Repair(request, existing, desired);
                return Install(request, existing, desired);
            } catch (Exception error) {
                string text = FailureText(error);
                Log(text);
                return new TaskResult(1, text);
            }
        }

        /// <summary>
        /// Returns empty text when no task exists or the prior action's executable is missing,
        /// otherwise the prior working directory. A policy assertion that fails throws, and Execute
        /// reports it as code 1.
        /// </summary>
        private TaskResult Discover(TaskRecord existing) {
            if (existing == null) return new TaskResult(0, "");
            TaskActionSpec action = policy.CompatiblePriorDirect(existing, false);
            string sid = policy.NormalizeSid(existing.PrincipalUserId);
            policy.AssertRecoverableTask(existing, action, sid);
            policy.AssertRemovalSecurity(existing);
            return new TaskResult(0, policy.IsExecutablePresent(action.Path) ? action.WorkingDirectory : "");
        }

        /// <summary>
        /// Accepts the task if it exactly matches the desired direct definition. Failing that, and
        /// when cleanup is allowed, it removes a compatible prior task under recovery checks.
        /// Otherwise it requires the legacy broker definition, and nothing is deleted until the
        /// exact task and security assertions pass.
        /// </summary>
        private TaskResult Uninstall(TaskRequest request, TaskRecord existing, TaskActionSpec desired) {
            if (existing == null) return new TaskResult(0, "No RENDAREN launch task is installed.");
            string sid = policy.NormalizeSid(existing.PrincipalUserId);
            TaskActionSpec action = desired;
            bool directVerified = false;
            string directFailure = "";
            try {
                policy.AssertExactTask(existing, desired, sid);
                // Security is checked here only when cleanup is allowed and the task is enabled in
                // either flag; a disabled task with a bad descriptor is left for
                // RemoveUnsafeDisabledCandidate.
                if (request.AllowCompatiblePriorDirectTaskCleanup && (existing.Enabled || existing.DefinitionEnabled)) policy.AssertExactSecurity(existing);
                directVerified = true;
            } catch (Exception error) {
                // The text is kept so that a later legacy-check failure can report why the direct
                // check failed as well.
                directFailure = FailureText(error);
            }
            // Recovery runs only when the exact check failed and the request allows cleanup of a
            // compatible prior task.
            if (!directVerified && request.AllowCompatiblePriorDirectTaskCleanup) {
                TaskActionSpec recoveryAction = null;
                try {
                    // Layout repair is asked for when the installed command path does not resolve
                    // to the same full path as the desired one; EqualPath also treats a blank path
                    // as different.
                    bool repairLayout = !EqualPath(existing.Path, desired.Path);
                    recoveryAction = policy.CompatiblePriorDirect(existing, repairLayout);
                    policy.AssertRecoverableTask(existing, recoveryAction, sid);
                    policy.AssertRemovalSecurity(existing);
                } catch (Exception error) {
                    recoveryAction = null;
                    directFailure += " Recovery: " + FailureText(error);
                }
                // A null action means the recovery checks failed. Control then falls through to
                // the legacy check below, which carries both failure texts.
                if (recoveryAction != null) {
                    TaskActionSpec acceptedAction = recoveryAction;
                    // StopDelete re-runs these checks on each re-read, so a task swapped during
                    // removal is refused rather than deleted.
                    StopDelete(TaskSlot.Current, delegate(TaskRecord task) {
                        // The returned action is discarded; the call counts only through any
                        // exception it raises.
                        policy.CompatiblePriorDirect(task, !EqualPath(acceptedAction.Path, desired.Path));
                        policy.AssertRecoverableTask(task, acceptedAction, sid);
                        policy.AssertRemovalSecurity(task);
                    });
                    return new TaskResult(0, "Verified prior RENDAREN launch task was removed for repair.");
                }
            }
            if (directVerified) {
                // An exactly matching but disabled task with an untrusted descriptor is deleted
                // and reported as removed; an enabled one makes the helper throw.
                if (RemoveUnsafeDisabledCandidate(existing, desired, sid)) return new TaskResult(0, "Interrupted disabled RENDAREN launch-task staging was removed.");
                // The record is re-read after reconnecting, so the final checks below see the
                // current task and not the one read at the start.
                Reconnect();
                existing = backend.Read(TaskSlot.Current);
                if (existing == null) return new TaskResult(0, "No RENDAREN launch task is installed.");
                policy.AssertExactTask(existing, desired, sid);
            } else {
                // Both failure texts go into one error, so the caller sees why the direct check
                // and the legacy check each rejected the task.
                try { action = policy.AssertLegacyBroker(existing, request, sid); } catch (Exception legacyError) { throw new InvalidOperationException("Refusing to remove an unrecognized same-name launch task. Direct check: " + directFailure + " Legacy check: " + FailureText(legacyError), legacyError); }
            }
            // Both branches meet here. action is desired when the direct check passed, or the
            // legacy broker action otherwise, and the task must match it with exact security
            // before the secure removal.
            policy.AssertExactTask(existing, action, sid);
            policy.AssertExactSecurity(existing);
            StopDeleteOwned(action, sid, true);
            return new TaskResult(0, "RENDAREN launch task removed.");
        }

        private TaskResult Install(TaskRequest request, TaskRecord existing, TaskActionSpec desired) {
            // InstallOptional is stricter about the prior task. When registration is unavailable
            // it may return code 22 instead of failing.
            bool strictOptional = request.Action == "InstallOptional";
            TaskIdentity identity = policy.GetInteractiveAdministrator(request.InstallerSessionId);
            if (identity == null || string.IsNullOrEmpty(identity.Sid)) throw new InvalidOperationException("The Setup interactive administrator identity is unavailable.");
            string sid = policy.NormalizeSid(identity.Sid);
            // The SID must already be in the policy's canonical form; a different normalization is
            // rejected rather than used quietly.
            if (!string.Equals(sid, identity.Sid, StringComparison.Ordinal)) throw new InvalidOperationException("The Setup interactive SID is not canonical.");
            // These keep the prior definition so a failed update can be shown to be unchanged or
            // restored; enabled defaults to true for a fresh install.
            string preservedXml = null; string preservedSddl = null; bool enabled = true;
            if (existing != null) {
                // On the optional path a prior task must be exact and secure, with both enabled
                // flags equal; any mismatch aborts before anything changes.
                if (strictOptional) { policy.AssertExactTask(existing, desired, sid); policy.AssertExactSecurity(existing); if (existing.Enabled != existing.DefinitionEnabled) throw new InvalidOperationException("The prior RENDAREN task enabled states disagree."); }
                bool exactPrior = false;
                // Only the result matters here; a mismatch selects the legacy branch below instead
                // of failing.
                try {
                    policy.AssertExactTask(existing, desired, sid);
                    exactPrior = true;
                } catch {
                }
                if (exactPrior) {
                    // If the exact prior task was a disabled staging leftover with untrusted
                    // security, it is deleted and nothing is kept.
                    bool staleRemoved = RemoveUnsafeDisabledCandidate(existing, desired, sid);
                    if (!staleRemoved) {
                        Reconnect(); existing = backend.Read(TaskSlot.Current);
                        // Only a prior task that is exact, secure and consistent is kept for
                        // rollback, along with its enabled state.
                        if (existing != null) { policy.AssertExactTask(existing, desired, sid); policy.AssertExactSecurity(existing); if (existing.Enabled != existing.DefinitionEnabled) throw new InvalidOperationException("The prior RENDAREN task enabled states disagree."); preservedXml = existing.Xml; preservedSddl = existing.Sddl; enabled = existing.Enabled; }
                    }
                } else {
                    // A non-exact prior task must be the legacy broker definition, and it is
                    // removed with full security checks before the new one is registered.
                    TaskActionSpec legacy = policy.AssertLegacyBroker(existing, request, sid);
                    policy.AssertExactTask(existing, legacy, sid); policy.AssertExactSecurity(existing); StopDeleteOwned(legacy, sid, true);
                }
            }
            // The new definition is always built enabled, but a preserved disabled state is
            // applied only when rolling back.
            string xml = TaskXml.CreateDirect(desired, sid, true); string sddl = NewSddl(sid);
            // The preserved XML is passed so the strict path rethrows when the prior definition is
            // still registered, which the unchanged check below then handles.
            try { RegisterResilient(xml, sddl, desired, identity, true, strictOptional, false, preservedXml); }
            catch (Exception error) {
                // The failure text grows as each recovery step adds its own result, so the final
                // message records the whole sequence.
                string text = FailureText(error); TaskRecord finalRecord = null; bool finalReadOk = true;
                try { Reconnect(); finalRecord = backend.Read(TaskSlot.Current); }
                catch (Exception readError) { finalReadOk = false; text += " Final-state query: " + FailureText(readError); }
                // If the prior definition and descriptor are still in place unchanged, the update
                // counts as failed safely. It returns 20 if the prior task was enabled and 21 if
                // it was disabled.
                if (finalRecord != null && !string.IsNullOrWhiteSpace(preservedXml) && string.Equals(finalRecord.Xml, preservedXml, StringComparison.Ordinal) && string.Equals(finalRecord.Sddl, preservedSddl, StringComparison.Ordinal)) {
                    try { AssertState(finalRecord, desired, sid, enabled, true); return new TaskResult(enabled ? 20 : 21, "RENDAREN launch task update failed, but the exact secure prior task remained unchanged. " + text); }
                    catch (Exception preservedError) { text += " Prior-state verification: " + FailureText(preservedError); }
                }
                // Any partly registered desired task is removed. A cleanup failure also clears
                // finalReadOk, which blocks the code 22 result below.
                if (finalRecord != null) {
                    try { policy.AssertExactTask(finalRecord, desired, sid); StopDeleteOwned(desired, sid, strictOptional); }
                    catch (Exception cleanupError) { finalReadOk = false; text += " Final-state cleanup: " + FailureText(cleanupError); }
                }
                if (!string.IsNullOrWhiteSpace(preservedXml) && !string.IsNullOrWhiteSpace(preservedSddl)) {
                    // The rollback uses the non-strict path with the prior enabled state; if it
                    // fails, both texts are thrown with the original error as the inner exception.
                    try { RegisterResilient(preservedXml, preservedSddl, desired, identity, enabled, false, false); }
                    catch (Exception rollbackError) { throw new InvalidOperationException("RENDAREN launch task registration failed and the prior task could not be restored: " + text + " Rollback: " + FailureText(rollbackError), error); }
                    return new TaskResult(enabled ? 20 : 21, "RENDAREN launch task update failed, but the exact secure prior task was restored. " + text);
                }
                // Code 22 is returned only on the optional path, for an unavailability error,
                // after a fresh read confirms that no task remains.
                if (strictOptional && finalReadOk && error is TaskRegistrationUnavailableException) {
                    Reconnect();
                    if (backend.Read(TaskSlot.Current) == null) {
                        return new TaskResult(22, "RENDAREN task registration is unavailable; the launch task is absent and manual administrator launch is required. " + text);
                    }
                }
                throw new InvalidOperationException("RENDAREN launch task registration failed and rollback was attempted: " + text, error);
            }
            return new TaskResult(0, "RENDAREN launch task installed for " + (identity.Account ?? sid) + " (" + sid + ").");
        }

        private TaskResult Repair(TaskRequest request, TaskRecord existing, TaskActionSpec desired) {
            TaskIdentity identity = policy.GetInteractiveAdministrator(request.InstallerSessionId);
            // Unlike Install, the SIDs are compared with the != operator, which is also an ordinal
            // comparison.
            if (identity == null || string.IsNullOrEmpty(identity.Sid) || policy.NormalizeSid(identity.Sid) != identity.Sid) throw new InvalidOperationException("The current interactive administrator SID is unavailable or noncanonical.");
            policy.AssertProtectedRepairTarget(desired);
            // An existing task is never rewritten. It must already be exact, secure and enabled in
            // both flags, or AssertState throws and Execute reports code 1.
            if (existing != null) { AssertState(existing, desired, identity.Sid, true, true); return new TaskResult(0, "The exact secure enabled RENDAREN launch task is already available."); }
            // singleCreate makes one attempt: create only, disabled first, then enabled after the
            // secure definition is verified.
            try { RegisterResilient(TaskXml.CreateDirect(desired, identity.Sid, true), NewSddl(identity.Sid), desired, identity, true, true, true); return new TaskResult(0, "The exact secure RENDAREN launch task was repaired."); }
            catch (TaskRegistrationUnavailableException error) {
                // Unavailability is accepted only if a fresh read shows the slot is empty; a task
                // that appeared anyway makes repair fail.
                Reconnect(); if (backend.Read(TaskSlot.Current) != null) throw new InvalidOperationException("RENDAREN repair could not establish a safely absent task.", error);
                return new TaskResult(22, "RENDAREN task repair is unavailable; the task is absent and this administrator session can continue. " + FailureText(error));
            }
        }

        /// <summary>
        /// Returns false when the task's descriptor passes (nothing removed) and true when the task
        /// is gone, whether deleted or already missing. It throws if the task is enabled while its
        /// security fails.
        /// </summary>
        private bool RemoveUnsafeDisabledCandidate(TaskRecord task, TaskActionSpec expected, string sid) {
            policy.AssertExactTask(task, expected, sid);
            try { policy.AssertExactSecurity(task); return false; }
            catch (Exception securityError) { if (task.Enabled || task.DefinitionEnabled) throw new InvalidOperationException("Refusing to recover an enabled RENDAREN task with an untrusted security descriptor.", securityError); }
            // The first security result came from the caller's record, so the task is re-read and
            // checked again before deletion.
            Reconnect();
            TaskRecord current = backend.Read(TaskSlot.Current);
            if (current == null) return true;
            policy.AssertExactTask(current, expected, sid);
            // A task that became enabled between reads is refused, because only disabled staging
            // tasks may be deleted with untrusted security.
            if (current.Enabled || current.DefinitionEnabled) throw new InvalidOperationException("Refusing to recover a RENDAREN staged task that became enabled during verification.");
            // Only TaskSecurityException confirms an untrusted descriptor; any other exception
            // propagates. If security now passes, nothing is deleted.
            try { policy.AssertExactSecurity(current); return false; }
            catch (TaskSecurityException) { }
            // secure is false because the security check is exactly what failed; ownership of the
            // definition is still asserted.
            StopDeleteOwned(expected, sid, false);
            Reconnect();
            if (backend.Read(TaskSlot.Current) != null) throw new InvalidOperationException("Windows returned the RENDAREN staging artifact after verified deletion.");
            return true;
        }

        /// <summary>
        /// Both enabled flags must equal the expected value. secure is false only for the staged
        /// pass, before SetSecurity is applied.
        /// </summary>
        private void AssertState(TaskRecord task, TaskActionSpec expected, string sid, bool enabled, bool secure) {
            if (task == null) throw new InvalidOperationException("Windows did not return the registered RENDAREN launch task.");
            policy.AssertExactTask(task, expected, sid); if (secure) policy.AssertExactSecurity(task);
            if (task.Enabled != enabled || task.DefinitionEnabled != enabled) throw new InvalidOperationException("The RENDAREN launch task enabled state does not match the verified state.");
        }

        /// <summary>
        /// A present task must be the exact, secure owned task before it may be updated; absence
        /// selects create.
        /// </summary>
        private int MutationFlags(TaskActionSpec expected, string sid) {
            TaskRecord current = backend.Read(TaskSlot.Current);
            if (current == null) return TaskCreate;
            policy.AssertExactTask(current, expected, sid);
            policy.AssertExactSecurity(current);
            return TaskUpdate;
        }

        /// <summary>
        /// Called after a non-strict registration error, to see whether the task ended in the
        /// correct state anyway; true ends registration as a success. A task with the wrong state
        /// is deleted and false lets the loop try the next path.
        /// </summary>
        private bool RepairAttempt(TaskActionSpec expected, string sid, bool enabled, List<string> failures) {
            TaskRecord record; try { Reconnect(); record = backend.Read(TaskSlot.Current); }
            catch (Exception error) { failures.Add("Repair readback: " + FailureText(error)); if (IsExplicitDenial(error)) throw; return false; }
            if (record == null) return false;
            try { AssertState(record, expected, sid, enabled, true); return true; }
            catch (Exception error) { failures.Add("Repair verification: " + FailureText(error)); }
            // A record that is not the owned definition makes this throw instead of being deleted.
            policy.AssertExactTask(record, expected, sid);
            StopDeleteOwned(expected, sid, false);
            return false;
        }

        /// <summary>
        /// Tries up to 2 definition passes × the principals × 2 interface passes. With a distinct
        /// account that is 8 attempts: Definition and Xml for the SID, then the account, then the
        /// same with a Staged- prefix. singleCreate makes one attempt with the SID only.
        /// </summary>
        private void RegisterResilient(string xml, string sddl, TaskActionSpec expected, TaskIdentity identity, bool enabled, bool strictOptional = false, bool singleCreate = false, string preservedXml = null) {
            List<string> principals = new List<string>(); principals.Add(identity.Sid);
            // The account is added only when it differs from the SID text and the policy resolves
            // it to that same SID.
            if (!singleCreate && !string.IsNullOrWhiteSpace(identity.Account) && !string.Equals(identity.Account, identity.Sid, StringComparison.OrdinalIgnoreCase)) {
                if (!string.Equals(policy.NormalizeSid(identity.Account), identity.Sid, StringComparison.Ordinal)) throw new InvalidOperationException("The registration account does not resolve to the expected interactive SID.");
                principals.Add(identity.Account);
            }
            List<string> failures = new List<string>();
            for (int definitionPass = 0; definitionPass < (singleCreate ? 1 : 2); definitionPass++) {
                foreach (string principal in principals) {
                    for (int interfacePass = 0; interfacePass < (singleCreate ? 1 : 2); interfacePass++) {
                        string label = (definitionPass == 1 ? "Staged-" : "") + (interfacePass == 0 ? "Definition" : "Xml");
                        try {
                            Reconnect(); int flags;
                            // Repair refuses any task that appeared in the meantime; other calls
                            // get create or update from MutationFlags.
                            if (singleCreate) { if (backend.Read(TaskSlot.Current) != null) throw new InvalidOperationException("A task appeared during RENDAREN repair; refusing to overwrite it."); flags = TaskCreate; } else flags = MutationFlags(expected, identity.Sid);
                            // The staged pass and singleCreate register disabled XML. The staged
                            // pass sends no descriptor and omits the ACE flag; the direct pass
                            // sends the SDDL with the ACE flag. The last argument picks the
                            // interface by pass.
                            try { backend.Register(definitionPass == 1 || singleCreate ? TaskXml.WithEnabled(xml, false) : xml, principal, definitionPass == 1 ? null : sddl, definitionPass == 1 ? flags : flags | TaskDontAddPrincipalAce, interfacePass == 0); }
                            catch (Exception registerError) { TaskRegistrationApiException wrapped = registerError as TaskRegistrationApiException; Exception registerInner = wrapped == null ? null : wrapped.InnerException; if (strictOptional && registerInner != null && (IsExplicitDenial(registerInner) || (registerInner is COMException && registerInner.HResult == -2147467259))) throw new TaskRegistrationUnavailableException(FailureText(registerError), registerError); throw; }
                            Reconnect();
                            // Repair checks the disabled, secure definition before enabling it.
                            if (singleCreate) { AssertState(backend.Read(TaskSlot.Current), expected, identity.Sid, false, true); backend.SetEnabled(TaskSlot.Current, true); Reconnect(); }
                            else if (definitionPass == 1) { AssertState(backend.Read(TaskSlot.Current), expected, identity.Sid, false, false); backend.SetSecurity(sddl); Reconnect(); AssertState(backend.Read(TaskSlot.Current), expected, identity.Sid, false, true); if (enabled) { backend.SetEnabled(TaskSlot.Current, true); } Reconnect(); }
                            // Every successful path ends with a fresh read in the requested
                            // enabled state with exact security.
                            AssertState(backend.Read(TaskSlot.Current), expected, identity.Sid, enabled, true);
                            return;
                        } catch (Exception error) {
                            string failure = label + "/" + principal + ": " + FailureText(error); failures.Add(failure); Log(failure);
                            if (strictOptional) {
                                // On the optional path, any error other than unavailability ends
                                // the attempts at once.
                                if (!(error is TaskRegistrationUnavailableException)) throw;
                                // A tentative handle or uncertain readback cannot be trusted as
                                // the absence proof. Force a fresh absence query before the
                                // optional path is allowed to declare manual-only mode.
                                Reconnect(); TaskRecord current = backend.Read(TaskSlot.Current);
                                // A task left by the failed attempt must be the exact, secure
                                // owned definition before it can be accepted or deleted.
                                if (current != null) {
                                    policy.AssertExactTask(current, expected, identity.Sid); policy.AssertExactSecurity(current);
                                    if (singleCreate && (current.Enabled || current.DefinitionEnabled)) throw new InvalidOperationException("A task became enabled before the disabled RENDAREN repair definition was verified.");
                                    // The prior definition is still registered, so the error is
                                    // rethrown for Install's unchanged-prior check.
                                    if (preservedXml != null && current.Xml == preservedXml) throw;
                                    // A task that ended up exact, secure and in the requested
                                    // state counts as success.
                                    if (current.Enabled == enabled && current.DefinitionEnabled == enabled) { return; }
                                    if (current.Enabled != current.DefinitionEnabled) throw new InvalidOperationException("Partial RENDAREN task enabled states disagree.");
                                    // Deleted only when both flags agree but differ from the
                                    // requested state.
                                    StopDeleteOwned(expected, identity.Sid, true);
                                }
                                // An explicit denial or the single repair attempt ends here;
                                // otherwise wait 150 ms and try the next path.
                                if (IsExplicitDenial(error) || singleCreate) throw;
                                backend.Sleep(150); continue;
                            }
                            // Outside the optional path an explicit denial stops all further
                            // attempts.
                            if (IsExplicitDenial(error)) throw new InvalidOperationException("Windows or a protection policy explicitly denied RENDAREN task registration. " + failure, error);
                            if (RepairAttempt(expected, identity.Sid, enabled, failures)) { return; }
                            backend.Sleep(150);
                        }
                    }
                }
            }
            // Once all paths fail, the optional path throws the unavailability type so Install can
            // still return code 22; all other calls get a plain failure.
            if (strictOptional) throw new TaskRegistrationUnavailableException("Windows rejected the secure RENDAREN task registration paths: " + string.Join(" | ", failures.ToArray()), null);
            throw new InvalidOperationException("Windows rejected every secure RENDAREN task registration path: " + string.Join(" | ", failures.ToArray()));
        }

        /// <summary>
        /// Deletes the current task only while it matches expected for sid, and also requires exact
        /// security when secure is true.
        /// </summary>
        private void StopDeleteOwned(TaskActionSpec expected, string sid, bool secure) {
            StopDelete(TaskSlot.Current, delegate(TaskRecord task) {
                policy.AssertExactTask(task, expected, sid);
                if (secure) policy.AssertExactSecurity(task);
            });
        }

        /// <summary>
        /// Disables, stops if active, polls until idle, then deletes. assertOwned runs on each
        /// re-read, and a task found missing at any point ends quietly.
        /// </summary>
        private void StopDelete(TaskSlot slot, Action<TaskRecord> assertOwned) {
            TaskRecord task = backend.Read(slot); if (task == null) return;
            assertOwned(task);
            // false means the task disappeared during the change, so there is nothing left to
            // remove.
            if (!MutateAllowMissing(slot, delegate() { backend.SetEnabled(slot, false); })) return;
            task = backend.Read(slot); if (task == null) return; assertOwned(task);
            if (task.Enabled || task.DefinitionEnabled) throw new InvalidOperationException("The RENDAREN task could not be disabled.");
            // Stop is sent only to a queued or running task.
            if (IsRunning(task) && !MutateAllowMissing(slot, delegate() { backend.Stop(slot); })) return;
            bool inactive = false;
            // Up to 50 reads with 100 ms sleeps between them, about five seconds, and a re-enabled
            // task aborts the removal.
            for (int attempt = 0; attempt < 50; attempt++) { task = backend.Read(slot); if (task == null) return; assertOwned(task); if (task.Enabled || task.DefinitionEnabled) throw new InvalidOperationException("The RENDAREN task became enabled during removal."); if (!IsRunning(task)) { inactive = true; break; } backend.Sleep(100); }
            if (!inactive) throw new InvalidOperationException("The RENDAREN task did not stop within five seconds.");
            // One last read just before deletion catches any task that was re-enabled or restarted
            // after the wait.
            task = backend.Read(slot); if (task == null) return; assertOwned(task); if (task.Enabled || task.DefinitionEnabled || IsRunning(task)) throw new InvalidOperationException("The RENDAREN task changed state before verified deletion.");
            if (!MutateAllowMissing(slot, delegate() { backend.Delete(slot); })) return;
            // A task that is still present after Delete reports success is treated as a failure.
            if (backend.Read(slot) != null) throw new InvalidOperationException("The RENDAREN task remained registered after removal.");
        }

        /// <summary>
        /// A missing-task COM error counts as "already gone" only when a fresh read confirms
        /// absence; all other errors propagate.
        /// </summary>
        private bool MutateAllowMissing(TaskSlot slot, Action mutation) {
            try { mutation(); return true; }
            catch (COMException error) {
                if (error.ErrorCode != FileNotFoundHResult) throw;
                if (backend.Read(slot) != null) throw;
                return false;
            }
        }

        private TaskResult RemoveRetired(TaskRequest request) {
            // The expected action is used only for its path and working directory in the checks
            // below.
            TaskActionSpec expected = policy.ExpectedDirectAction(request, false);
            StopDelete(TaskSlot.Retired, delegate(TaskRecord task) {
                // The retired task must have exactly one executable action, no triggers, the
                // listed argument, the highest run level and an interactive token, with paths
                // equal under EqualPath.
                if (!string.Equals(task.Name, RetiredElevatedTaskName, StringComparison.OrdinalIgnoreCase) || task.ActionCount != 1 || task.TriggerCount != 0 || task.ActionType != TaskActionType.Executable || !EqualPath(task.Path, expected.Path) || !EqualPath(task.WorkingDirectory, expected.WorkingDirectory) || !string.Equals(task.Arguments, "--elevated-task", StringComparison.OrdinalIgnoreCase) || task.RunLevel != TaskRunLevel.Highest || task.LogonType != TaskLogonType.InteractiveToken) throw new InvalidOperationException("Refusing to remove a same-name task that is not the retired RENDAREN definition.");
            });
            // The same message is returned whether the task was deleted or was never present.
            return new TaskResult(0, "Retired RENDAREN task is absent.");
        }

        public static string NewSddl(string sid) {
            // Sets owner and group to built-in Administrators and a protected DACL that blocks
            // inheritance, with full access for SYSTEM and Administrators and read access for the
            // given SID.
            return "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FR;;;" + sid + ")";
        }

        private void Reconnect() {
            backend.Connect();
        }

        private void Log(string message) { try { if (diagnostic != null) diagnostic(message); } catch { } }
        /// <summary>
        /// Only the queued and running state constants count; any other state is treated as
        /// stopped.
        /// </summary>
        private static bool IsRunning(TaskRecord task) { return task.State == TaskStateQueued || task.State == TaskStateRunning; }
        /// <summary>
        /// Blank input never matches. Both sides are resolved to full paths, trailing backslashes
        /// are trimmed and case is ignored, so C:\Apps\R\ equals c:\apps\r.
        /// </summary>
        private static bool EqualPath(string left, string right) { if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false; string a = Path.GetFullPath(left).TrimEnd('\\'); return string.Equals(a, Path.GetFullPath(right).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Each link of the inner-exception chain becomes its type name, message and eight-digit
        /// hex HResult, joined with arrows from outermost to innermost.
        /// </summary>
        public static string FailureText(Exception error) { List<string> parts = new List<string>(); for (Exception current = error; current != null; current = current.InnerException) parts.Add(current.GetType().Name + ": " + current.Message + " (0x" + current.HResult.ToString("X8") + ")"); return string.Join(" -> ", parts.ToArray()); }
        /// <summary>
        /// True if any link in the chain is an UnauthorizedAccessException, a Win32Exception with
        /// one of the listed native codes, or has one of the listed HResults.
        /// </summary>
        internal static bool IsExplicitDenial(Exception error) {
            for (Exception current = error; current != null; current = current.InnerException) {
                uint code = (uint)current.HResult;
                Win32Exception win32 = current as Win32Exception;
                if (win32 != null) { int native = win32.NativeErrorCode; if (native == 5 || native == 1260 || native == 225 || native == 226 || native == 1223 || native == 740 || native == 4320) return true; }
                if (current is UnauthorizedAccessException || code == 0x80070005u || code == 0x800704ECu || code == 0x800700E1u || code == 0x800700E2u || code == 0x800704C7u || code == 0x800702E4u || code == 0x800710E0u) return true;
            }
            return false;
        }
        /// <summary>
        /// Marks registration as unavailable rather than failed, and only this type allows the code
        /// 22 results.
        /// </summary>
        private sealed class TaskRegistrationUnavailableException : InvalidOperationException { internal TaskRegistrationUnavailableException(string message, Exception inner) : base(message, inner) { } }
    }

    public static class TaskXml {
        public const string Namespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        /// <summary>
        /// Read always sets this name, whatever the XML contains.
        /// </summary>
        private const string LaunchTaskName = "LANMEVIA.RENDARENDesktop.Launch.1";
        private static XmlDocument Load(string xml) {
            // Input is limited to 1 << 20, or 1,048,576 characters, both here and by the reader
            // setting below.
            if (string.IsNullOrEmpty(xml) || xml.Length > 1 << 20) throw new InvalidOperationException("The task XML is absent or exceeds the bounded size.");
            // DTDs are refused and no resolver is set, so no external entity or DTD is loaded.
            XmlReaderSettings settings = new XmlReaderSettings(); settings.DtdProcessing = DtdProcessing.Prohibit; settings.XmlResolver = null; settings.MaxCharactersInDocument = 1 << 20;
            XmlDocument document = new XmlDocument(); document.XmlResolver = null;
            using (StringReader input = new StringReader(xml)) using (XmlReader reader = XmlReader.Create(input, settings)) document.Load(reader);
            // Only a Task root in the task namespace is accepted.
            if (document.DocumentElement == null || document.DocumentElement.LocalName != "Task" || document.DocumentElement.NamespaceURI != Namespace) throw new InvalidOperationException("The task XML has an unexpected root.");
            return document;
        }
        private static XmlNamespaceManager Names(XmlDocument document) { XmlNamespaceManager names = new XmlNamespaceManager(document.NameTable); names.AddNamespace("t", Namespace); return names; }
        /// <summary>
        /// A missing node yields the fallback; an empty element yields empty text.
        /// </summary>
        private static string Text(XmlDocument document, XmlNamespaceManager names, string xpath, string fallback) { XmlNode node = document.SelectSingleNode(xpath, names); return node == null ? fallback : node.InnerText; }
        /// <summary>
        /// Reads a Settings child as an XML boolean; a value XmlConvert cannot parse throws.
        /// </summary>
        private static bool Boolean(XmlDocument document, XmlNamespaceManager names, string element, bool fallback) { return XmlConvert.ToBoolean(Text(document, names, "/t:Task/t:Settings/t:" + element, fallback ? "true" : "false")); }
        private static void Child(XmlDocument document, XmlElement parent, string name, string text) { XmlElement element = document.CreateElement(name, Namespace); element.InnerText = text; parent.AppendChild(element); }
        public static string CreateDirect(TaskActionSpec action, string sid, bool enabled) {
            // The definition has an empty Triggers element, one principal and one Exec action, so
            // it runs only when started on demand.
            XmlDocument document = new XmlDocument(); XmlElement root = document.CreateElement("Task", Namespace); root.SetAttribute("version", "1.2"); document.AppendChild(root);
            XmlElement registration = document.CreateElement("RegistrationInfo", Namespace); root.AppendChild(registration); Child(document, registration, "Description", action.Description); root.AppendChild(document.CreateElement("Triggers", Namespace));
            // The principal id is the same value used as the Actions Context, which binds the
            // action to the interactive principal.
            XmlElement principals = document.CreateElement("Principals", Namespace); root.AppendChild(principals); XmlElement principal = document.CreateElement("Principal", Namespace); principal.SetAttribute("id", "RENDARENInteractive"); principals.AppendChild(principal); Child(document, principal, "UserId", sid); Child(document, principal, "LogonType", "InteractiveToken"); Child(document, principal, "RunLevel", "HighestAvailable");
            XmlElement settings = document.CreateElement("Settings", Namespace); root.AppendChild(settings); Child(document, settings, "MultipleInstancesPolicy", "IgnoreNew"); Child(document, settings, "DisallowStartIfOnBatteries", "false"); Child(document, settings, "StopIfGoingOnBatteries", "false"); Child(document, settings, "AllowStartOnDemand", "true"); Child(document, settings, "StartWhenAvailable", "false"); Child(document, settings, "Enabled", enabled ? "true" : "false"); Child(document, settings, "ExecutionTimeLimit", "PT0S");
            XmlElement actions = document.CreateElement("Actions", Namespace); actions.SetAttribute("Context", "RENDARENInteractive"); root.AppendChild(actions); XmlElement exec = document.CreateElement("Exec", Namespace); actions.AppendChild(exec); Child(document, exec, "Command", action.Path); Child(document, exec, "Arguments", action.Arguments); Child(document, exec, "WorkingDirectory", action.WorkingDirectory);
            return document.OuterXml;
        }
        /// <summary>
        /// Replaces the Settings Enabled value, or appends one if it is missing; a definition
        /// without Settings throws.
        /// </summary>
        public static string WithEnabled(string xml, bool enabled) { XmlDocument document = Load(xml); XmlNamespaceManager names = Names(document); XmlNode settings = document.SelectSingleNode("/t:Task/t:Settings", names); if (settings == null) throw new InvalidOperationException("The task XML has no settings."); XmlNode node = settings.SelectSingleNode("t:Enabled", names); if (node == null) { node = document.CreateElement("Enabled", Namespace); settings.AppendChild(node); } node.InnerText = enabled ? "true" : "false"; return document.OuterXml; }
        public static TaskRecord Read(string xml) {
            XmlDocument document = Load(xml); XmlNamespaceManager names = Names(document);
            // Exactly one principal is required, so the single-node lookups below cannot silently
            // read the first of several.
            if (document.SelectNodes("/t:Task/t:Principals/t:Principal", names).Count != 1) throw new InvalidOperationException("The task XML does not contain exactly one principal.");
            TaskRecord record = new TaskRecord(); record.Name = LaunchTaskName; record.Xml = xml;
            // An unknown logon type or run level maps to 0; a missing run level defaults to
            // LeastPrivilege and so maps to 0.
            record.Description = Text(document, names, "/t:Task/t:RegistrationInfo/t:Description", ""); record.PrincipalUserId = Text(document, names, "/t:Task/t:Principals/t:Principal/t:UserId", ""); record.LogonType = Text(document, names, "/t:Task/t:Principals/t:Principal/t:LogonType", "") == "InteractiveToken" ? TaskLogonType.InteractiveToken : 0; record.RunLevel = Text(document, names, "/t:Task/t:Principals/t:Principal/t:RunLevel", "LeastPrivilege") == "HighestAvailable" ? TaskRunLevel.Highest : 0;
            // ActionType is -1 unless the first action is an Exec in the task namespace; both
            // counts include every child element.
            record.ActionCount = document.SelectNodes("/t:Task/t:Actions/*", names).Count; record.TriggerCount = document.SelectNodes("/t:Task/t:Triggers/*", names).Count; XmlNode action = document.SelectSingleNode("/t:Task/t:Actions/*[1]", names); record.ActionType = action != null && action.LocalName == "Exec" && action.NamespaceURI == Namespace ? TaskActionType.Executable : -1; record.Path = Text(document, names, "/t:Task/t:Actions/t:Exec/t:Command", ""); record.Arguments = Text(document, names, "/t:Task/t:Actions/t:Exec/t:Arguments", ""); record.WorkingDirectory = Text(document, names, "/t:Task/t:Actions/t:Exec/t:WorkingDirectory", "");
            // The XML carries no runtime state, so Enabled copies DefinitionEnabled. An unknown
            // instance policy maps to -1; a missing one defaults to IgnoreNew, which maps to 2.
            record.DefinitionEnabled = Boolean(document, names, "Enabled", true); record.Enabled = record.DefinitionEnabled; record.AllowDemandStart = Boolean(document, names, "AllowStartOnDemand", true); record.StartWhenAvailable = Boolean(document, names, "StartWhenAvailable", false); record.DisallowStartIfOnBatteries = Boolean(document, names, "DisallowStartIfOnBatteries", true); record.StopIfGoingOnBatteries = Boolean(document, names, "StopIfGoingOnBatteries", true); record.ExecutionTimeLimit = Text(document, names, "/t:Task/t:Settings/t:ExecutionTimeLimit", "PT72H"); string multiple = Text(document, names, "/t:Task/t:Settings/t:MultipleInstancesPolicy", "IgnoreNew"); record.MultipleInstances = multiple == "IgnoreNew" ? 2 : multiple == "Parallel" ? 0 : multiple == "Queue" ? 1 : multiple == "StopExisting" ? 3 : -1;
            return record;
        }
    }
}
