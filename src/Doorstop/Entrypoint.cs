using NostalgiaRust.Patches;

namespace Doorstop
{
    /// <summary>
    /// Called by the preloader before the game's Bootstrap runs.
    /// </summary>
    public static class Entrypoint
    {
        public static void Start()
        {
            NostalgiaRustPatches.DoPatches();
        }
    }
}
