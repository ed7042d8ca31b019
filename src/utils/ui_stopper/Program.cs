/*
 * Stops client processes in two phases: it signals a named global manual-reset event, then waits
 * ten seconds and force-kills any process whose name matches both required substrings.
 * CreateGlobalEvent builds the event's security, then creates or opens the event, retrying for a
 * while and exiting the process if that never succeeds. Main calls it first, sets the event, and
 * only then sweeps the process list.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;


namespace StopUIClients {
    class Program {

        /// <summary>
        /// Prefixed with "Global\\" when used, so every session sees the same kernel event.
        /// </summary>
        const String eventName = "safeQClientWindowsStopEvent";

        static EventWaitHandle CreateGlobalEvent(string name) {
            EventWaitHandle ev = null;
            String eventFullName = "Global\\" + name;

            EventWaitHandleAccessRule EveryoneEWHSync = new EventWaitHandleAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        EventWaitHandleRights.Synchronize,
                        AccessControlType.Allow
                        );

            EventWaitHandleSecurity eventWaitrights = new EventWaitHandleSecurity();

            bool accessRuleSet = false;

            // The flag turns true if either rule is applied, so the method only gives up when both
            // rule assignments fail.
            try {
                eventWaitrights.SetAccessRule(EveryoneEWHSync);
                accessRuleSet = true;
            } catch {
                Console.WriteLine("SetAccessRule 1 failed");
            }


            EventWaitHandleAccessRule AdminFull = new EventWaitHandleAccessRule(
                                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                                        EventWaitHandleRights.FullControl,
                                        AccessControlType.Allow
                                        );


            try {

                eventWaitrights.SetAccessRule(AdminFull);
                accessRuleSet = true;
            } catch {


                Console.WriteLine("SetAccessRule 2 failed");

            }

            if (!accessRuleSet) {

                Console.WriteLine("Giving up, no access ruile can be assigned to the event");
                Environment.Exit(-1);

            }



            // Twenty attempts spaced 500 ms apart, about ten seconds in total, before the process
            // exits.
            for (int attempt = 0; attempt < 20; attempt++) {
                bool doesNotExist;

                try {

                    // Creates the event non-signaled, or opens it if it already exists; a
                    // manual-reset event stays signaled for every waiter once set.
                    ev = new EventWaitHandle(false, EventResetMode.ManualReset, eventFullName, out doesNotExist, eventWaitrights);


                } catch (System.UnauthorizedAccessException) {


                } catch (WaitHandleCannotBeOpenedException) {


                }

                if (ev == null) {

                    Console.WriteLine("Unable to open event with full access, trying to open event for synchronization only");

                    try {


                        // With only Synchronize rights, the later Set in Main can throw
                        // UnauthorizedAccessException, which Main handles by returning before
                        // killing anything.
                        ev = EventWaitHandle.OpenExisting(eventFullName, EventWaitHandleRights.Synchronize);

                    } catch (WaitHandleCannotBeOpenedException) {



                    } catch (UnauthorizedAccessException) {

                    }

                    if (ev == null) {

                        Console.WriteLine("The event cannot be opened for synchronization because does not exist, trying again...");
                    }
                }


                if (ev != null) {

                    break;
                }



                Thread.Sleep(TimeSpan.FromMilliseconds(500));
            }


            if (ev == null) {

                Console.WriteLine("Giving up, the event cannot be opened or created");
                Environment.Exit(-1);

            }



            return ev;
        }
        /// <summary>
        /// The match is case-insensitive, and both substrings may appear anywhere in the name.
        /// </summary>
        static bool IsClientProcess(Process pr) {

            return pr.ProcessName.ToLowerInvariant().Contains("safeq")
                && pr.ProcessName.ToLowerInvariant().Contains("client");
        }

        static void Main(string[] args) {

            EventWaitHandle ev = CreateGlobalEvent(eventName);


            if (ev != null)
                try {
                    ev.Set();
                } catch (System.UnauthorizedAccessException) {
                    Console.WriteLine("Cannot set object state");


                    return;
                }



            // The ten-second pause lets clients that react to the event exit before the forced
            // kill.
            Console.Write("Please wait.");
            for (int i = 0; i < 10; i++) {
                Console.Write(".");
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            foreach (var pro in Process.GetProcesses()) {

                // Exceptions are swallowed so that one process that has exited or cannot be
                // accessed does not stop the sweep.
                try {
                    if (IsClientProcess(pro)) {

                        pro.Kill();

                    }
                } catch (System.ComponentModel.Win32Exception) {

                } catch (InvalidOperationException) {

                }
            }

            Console.Write("\n");
        }
    }
}
