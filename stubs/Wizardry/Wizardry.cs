// Stand-in for Therzie's Wizardry content plug-in: the plug-in itself (so a host can list it as installed).
// The placeholder prefabs, pieces and recipes that Galdr Magic looks up by name are in Content.cs.
namespace Wizardry
{
    [BepInEx.BepInPlugin(Guid, Name, Version)]
    public class WizardryPlugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "Therzie.Wizardry";
        public const string Name = "Wizardry";
        public const string Version = "1.1.8";
    }
}
