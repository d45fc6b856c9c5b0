namespace ElveZo
{
    /// <summary>
    /// How a progress window's job ended (its Results field); UNDEFINED while it runs.
    /// </summary>
    public enum ElveZoResults
    {
        UNDEFINED,
        ERROR,
        CANCEL,
        OK
    }
}
