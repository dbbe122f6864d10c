// Stand-in for Windows' SENS type library (ISensLogon2) and the COM+ event system that
// EventSystemRegistrar subscribes to. It keeps the subscribers in memory; Fire is the
// publisher's side that delivers a logon, logoff or session event to each of them.
using System;
using System.Collections.Generic;

namespace SensEvents {
    public interface ISensLogon2 {
        void Logon(string bstrUserName, uint dwSessionId);
        void Logoff(string bstrUserName, uint dwSessionId);
        void PostShell(string bstrUserName, uint dwSessionId);
        void SessionDisconnect(string bstrUserName, uint dwSessionId);
        void SessionReconnect(string bstrUserName, uint dwSessionId);
    }

    public static class EventSystemRegistrar {
        private static Dictionary<string, ISensLogon2> m_subscribers = new Dictionary<string, ISensLogon2>();

        public static void SubscribeToEvents(string description, string subscriptionName, string subscriptionID,
            object subscriber, Type interfaceType) {
            lock (m_subscribers)
                m_subscribers[subscriptionID] = (ISensLogon2)subscriber;
        }

        public static void UnsubscribeToEvents(string subscriptionID) {
            lock (m_subscribers)
                m_subscribers.Remove(subscriptionID);
        }

        /// <summary>
        /// Delivers one event to every subscriber, e.g. Fire(s => s.Logon("user", 1)).
        /// </summary>
        public static void Fire(Action<ISensLogon2> sensEvent) {
            List<ISensLogon2> subscribers;
            lock (m_subscribers)
                subscribers = new List<ISensLogon2>(m_subscribers.Values);
            foreach (ISensLogon2 subscriber in subscribers)
                sensEvent(subscriber);
        }
    }
}
