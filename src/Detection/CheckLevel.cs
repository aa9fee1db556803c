namespace PrestaConnect.Updater.Detection
{
    /// <summary>Gravite d'un controle de pre-vol : seul Blocking empeche la mise a jour.</summary>
    public enum CheckLevel
    {
        Ok,
        Warning,
        Blocking
    }
}
