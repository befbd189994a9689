namespace Automatics.AutomaticMapping
{
    /// <summary>
    /// The pin the player navigates to; cleared when the pin is removed.
    /// </summary>
    internal static class Navigation
    {
        internal static Minimap.PinData TargetPin { get; private set; }

        internal static void OnRemovePin(Minimap.PinData pin)
        {
            if (pin == TargetPin)
            {
                TargetPin = null;
            }
        }

        internal static void Cleanup()
        {
            TargetPin = null;
        }
    }
}
