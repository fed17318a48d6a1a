using UnityEngine;

    /// <summary>
    /// Unset is 0, the default, so a zero-filled field reads as no record.
    /// </summary>
    public enum LocalConsentState {
        Unset,    // no record => need banner
        Granted,  // user accepted
        Denied    // user declined/refused
    }
