// Stand-in for BepInEx.Configuration (loader): the plug-in's config file, which the plug-in hands to the support mod.
namespace BepInEx.Configuration
{
    public class ConfigFile { }
}
