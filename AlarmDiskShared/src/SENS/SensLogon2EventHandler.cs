namespace SENS {
    /// <summary>
    /// Handler of the SensLogon2 events: the user name and the session id of the event.
    /// </summary>
    public delegate void SensLogon2EventHandler(string bstrUserName, uint dwSessionId);
}
