using System;
using SensEvents;

namespace SENS {
    /// <summary>
    /// This wrapper class is used to receive notification from Windows when a user logs on and off.
    /// </summary>
    public class SensLogon2 {
        /// <summary>
        /// A single COM+ subscription, eventCatcher, serves all five events. registerCount is the
        /// number of events that have at least one handler, and the subscription exists while that
        /// count is above zero.
        /// </summary>
        private static SensLogon2Interop eventCatcher;
        private static int registerCount = 0;

        /// <summary>
        /// This event is fired when a user has logged on and their shell interface has been initialized.
        /// </summary>
        public static event SensLogon2EventHandler PostShell {
            add {
                // Explicit accessors let the first handler on an event create the subscription and
                // the last removal end it.
                postShell = RegisterEvent(postShell, value);
            }
            remove {
                postShell = UnregisterEvent(postShell, value);
            }
        }
        /// <summary>
        /// This event is fired when a user has logged on to Windows.
        /// </summary>
        public static event SensLogon2EventHandler Logon {
            add {
                logon = RegisterEvent(logon, value);
            }
            remove {
                logon = UnregisterEvent(logon, value);
            }
        }
        /// <summary>
        /// This event is fired when a user has logged off of Windows.
        /// </summary>
        public static event SensLogon2EventHandler Logoff {
            add {
                logoff = RegisterEvent(logoff, value);
            }
            remove {
                logoff = UnregisterEvent(logoff, value);
            }
        }
        /// <summary>
        /// This event is fired when a session on Windows has been disconnected.
        /// </summary>
        public static event SensLogon2EventHandler SessionDisconnect {
            add {
                sessionDisconnect = RegisterEvent(sessionDisconnect, value);
            }
            remove {
                sessionDisconnect = UnregisterEvent(sessionDisconnect, value);
            }
        }
        /// <summary>
        /// This event is fired when a formerly disconnected session on Windows has been reconnected.
        /// </summary>
        public static event SensLogon2EventHandler SessionReconnect {
            add {
                sessionReconnect = RegisterEvent(sessionReconnect, value);
            }
            remove {
                sessionReconnect = UnregisterEvent(sessionReconnect, value);
            }
        }

        private static SensLogon2EventHandler postShell = null;
        private static SensLogon2EventHandler logon = null;
        private static SensLogon2EventHandler logoff = null;
        private static SensLogon2EventHandler sessionDisconnect = null;
        private static SensLogon2EventHandler sessionReconnect = null;

        static SensLogon2() {
        }

        private static bool IsRegistered {
            get { return registerCount > 0; }
        }

        /// <summary>
        /// A function that "registers" the event, meaning that it subscribes the listener to all related events.
        /// </summary>
        /// <param name="original">The previous list of delegates for the event.</param>
        /// <param name="newDel">The delegate to be added to the list.</param>
        /// <returns>A list of registered event subscribers.</returns>
        private static SensLogon2EventHandler RegisterEvent(SensLogon2EventHandler original, SensLogon2EventHandler newDel) {
            // Only the first handler on an event changes the count; further handlers just join its
            // delegate list. Example: two Logon handlers plus one Logoff handler give a count of
            // 2.
            bool initial = (original == null);
            original += newDel;
            if (initial) {
                // A count at or below zero is reset to 1 rather than incremented. The interop
                // object is created only if none exists yet.
                if (registerCount <= 0) {
                    if (eventCatcher == null)
                        eventCatcher = new SensLogon2Interop();
                    registerCount = 1;
                }
                else {
                    registerCount++;
                }
            }
            return original;
        }

        /// <summary>
        /// A function that "unregisters" the event, meaning that it unsubscribes the listener from all related
        /// events. This frees up system resources.
        /// </summary>
        /// <param name="original">The previous list of delegates for the event.</param>
        /// <param name="oldDel">The delegate to be removed from the list.</param>
        /// <returns>A list of registered event subscribers.</returns>
        private static SensLogon2EventHandler UnregisterEvent(SensLogon2EventHandler original, SensLogon2EventHandler oldDel) {
            // The count drops only when an event's last handler is removed, not when a handler
            // is removed from an event that has none. At zero, the subscription is disposed and
            // cleared so that a later RegisterEvent creates a fresh one.
            bool hadHandlers = (original != null);
            original -= oldDel;
            if (hadHandlers && original == null) {
                registerCount--;
                if (registerCount == 0) {
                    eventCatcher.Dispose();
                    eventCatcher = null;
                }
            }
            return original;
        }

        /// <summary>
        /// Called when the PostShell event is triggered.
        /// </summary>
        protected static void OnPostShell(string bstrUserName, uint dwSessionId) {
            // The ?. operator reads the delegate field once, so an event with no handlers does
            // nothing.
            postShell?.Invoke(bstrUserName, dwSessionId);
        }
        /// <summary>
        /// Called when the Logon event is triggered.
        /// </summary>
        protected static void OnLogon(string bstrUserName, uint dwSessionId) {
            logon?.Invoke(bstrUserName, dwSessionId);
        }
        /// <summary>
        /// Called when the Logoff event is triggered.
        /// </summary>
        protected static void OnLogoff(string bstrUserName, uint dwSessionId) {
            logoff?.Invoke(bstrUserName, dwSessionId);
        }
        /// <summary>
        /// Called when the SessionDisconnect event is triggered.
        /// </summary>
        protected static void OnSessionDisconnect(string bstrUserName, uint dwSessionId) {
            sessionDisconnect?.Invoke(bstrUserName, dwSessionId);
        }
        /// <summary>
        /// Called when the SessionReconnect event is triggered.
        /// </summary>
        protected static void OnSessionReconnect(string bstrUserName, uint dwSessionId) {
            sessionReconnect?.Invoke(bstrUserName, dwSessionId);
        }

        /// <summary>
        /// This class implements the connection to Windows events, and invokes the listener event handlers
        /// when notification is received.
        /// </summary>
        private class SensLogon2Interop : ISensLogon2, IDisposable {
            /// <summary>
            /// Name and description handed to the COM+ Event System for this subscriber.
            /// </summary>
            private const String SubscriptionViewerName = "ADSENS.SensLogonInterop";
            private const String SubscriptionViewerDesc = "ADSENS Event Subscriber";

            bool registered;
            /// <summary>
            /// Built from the class GUID, upper-cased and wrapped in braces. The same value is used
            /// to subscribe and unsubscribe, so both calls find the same subscription.
            /// </summary>
            static String SubscriptionViewerID = "{" + typeof(SensLogon2Interop).GUID.ToString().ToUpper() + "}";
            
            public SensLogon2Interop() {
                registered = false;
                // registered is set only after SubscribeToEvents returns. If that call throws,
                // Deactivate never tries to unsubscribe.
                EventSystemRegistrar.SubscribeToEvents(
                    SubscriptionViewerDesc,
                    SubscriptionViewerName,
                    SubscriptionViewerID,
                    this,
                    typeof(ISensLogon2));
                registered = true;
            }
            /// <summary>
            /// The finalizer also unsubscribes, so an instance dropped without Dispose still ends
            /// its subscription when it is collected.
            /// </summary>
            ~SensLogon2Interop(){ Dispose(false); }

            /// <summary>
            /// Called to dispose of the event handlers and unsubscribe from the events.
            /// </summary>
            public void Dispose() { Dispose(true); }

            protected void Dispose(bool isExplicit) {
                Deactivate();
            }

            private void Deactivate() {
                // The flag makes unsubscribing happen only once, even if both Dispose and the
                // finalizer run.
                if (registered) {
                    EventSystemRegistrar.UnsubscribeToEvents(SubscriptionViewerID);
                    registered = false;
                }
            }

            /// <summary>
            /// This function is called when a "Logoff" notification is received from Windows.
            /// </summary>
            /// <param name="bstrUserName">The user name that was logged out.</param>
            /// <param name="dwSessionId">The session id that was logged out.</param>
            public void Logoff(string bstrUserName, uint dwSessionId) {
                // The ISensLogon2 methods are called through the subscription. Each forwards the
                // user name and session ID unchanged to the matching static event.
                OnLogoff(bstrUserName, dwSessionId);
            }

            /// <summary>
            /// This function is called when a "Logon" notification is received from Windows.
            /// </summary>
            /// <param name="bstrUserName">The user name that was logged in.</param>
            /// <param name="dwSessionId">The session id that was logged in.</param>
            public void Logon(string bstrUserName, uint dwSessionId) {
                OnLogon(bstrUserName, dwSessionId);
            }

            /// <summary>
            /// This function is called when a "PostShell" notification is received from Windows.
            /// </summary>
            /// <param name="bstrUserName">The user name that was shell-initialized.</param>
            /// <param name="dwSessionId">The session id that was shell-initialized.</param>
            public void PostShell(string bstrUserName, uint dwSessionId) {
                OnPostShell(bstrUserName, dwSessionId);
            }

            /// <summary>
            /// This function is called when a "SessionDisconnect" notification is received from Windows.
            /// </summary>
            /// <param name="bstrUserName">The user name that was disconnected.</param>
            /// <param name="dwSessionId">The session id that was disconnected.</param>
            public void SessionDisconnect(string bstrUserName, uint dwSessionId) {
                OnSessionDisconnect(bstrUserName, dwSessionId);
            }

            /// <summary>
            /// This function is called when a "SessionReconnect" notification is received from Windows.
            /// </summary>
            /// <param name="bstrUserName">The user name that was reconnected.</param>
            /// <param name="dwSessionId">The session id that was reconnected.</param>
            public void SessionReconnect(string bstrUserName, uint dwSessionId) {
                OnSessionReconnect(bstrUserName, dwSessionId);
            }
        }
    }
}
