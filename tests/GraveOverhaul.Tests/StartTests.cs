/*
 * Checks that plugin start-up logs its success line with no errors or warnings. It then collects
 * every method named by a Harmony patch class in the plugin assembly, resolving getter patches
 * through their property, and requires each one to list the plugin's GUID among its patch owners.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace GraveOverhaul.Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void PluginStartAppliesEveryPatchAndSaysSo()
        {
            Assert.Contains("[Info   :GraveOverhaul] GraveOverhaul: gameplay/economy patches applied.", StartLog);
            Assert.DoesNotContain("[Error", StartLog);
            Assert.DoesNotContain("[Warning", StartLog);

            // Every method a patch class names carries the plugin's patch.
            var targets = typeof(Plugin).Assembly.GetTypes()
                .Select(t => HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(t)))
                .Where(h => h.declaringType != null)
                .Select(h => h.methodType == MethodType.Getter
                    ? AccessTools.PropertyGetter(h.declaringType, h.methodName)
                    : AccessTools.Method(h.declaringType, h.methodName))
                .Distinct().ToList();
            // Guards Assert.All, which would pass on an empty list.
            Assert.NotEmpty(targets);
            // GetPatchInfo's Owners are Harmony ids, so this ties every target to the plugin's own
            // Harmony instance.
            Assert.All(targets, m => Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(m).Owners));
        }
    }
}
