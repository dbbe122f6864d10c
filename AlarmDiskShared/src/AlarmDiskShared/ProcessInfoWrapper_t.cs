/*
 * Carries either one process with an add or remove action, or a full list with the Initialize
 * action; whichever member the chosen constructor does not set stays null.
 */
using System;
using System.Collections.Generic;

namespace AlarmDiskShared {
    /// <summary>
    /// A wrapper structure for process information that is transported
    /// from the service to the UI.
    /// </summary>
    [Serializable]
    public class ProcessInfoWrapper_t {
        public ProcessInfo_t Process { get { return m_processInfo; } }
        public ProcessListAction Action { get { return m_action; } }
        public List<ProcessInfo_t> Initialize { get { return m_initList; } }

        private ProcessInfo_t m_processInfo;
        private ProcessListAction m_action;
        private List<ProcessInfo_t> m_initList;

        public ProcessInfoWrapper_t(ProcessInfo_t data, ProcessListAction action) {
            m_processInfo = data;
            m_action = action;
        }
        /// <summary>
        /// The list may be null, as GetNewProcessList passes it after a failed query.
        /// </summary>
        public ProcessInfoWrapper_t(List<ProcessInfo_t> list) {
            m_initList = list;
            m_action = ProcessListAction.Initialize;
        }
    }
}
