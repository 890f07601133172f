/*
 * Runs each behaviour end to end through the plugins the Host loads. Each JobTests case places
 * stands apart, puts items up, runs frames until the model is fitted, then checks the shown
 * model's size and place and the stand's pegs and pedestal. Several cases change process-wide
 * state: the loader, console output, graphics device type, config path or a config value. They put
 * it back in finally blocks or by disposing a host, which is why tests run one at a time.
 * SettingsTests builds its own Host twice, each after writing a config file, so each load reads
 * the file just written.
 */
using System;
using System.IO;
using System.Linq;
using BrasaVo.Core;
using BrasaVo.DisplayEverything;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>One test a job of shared/jobs.md, through the plugins as the host loads them.</summary>
    public class JobTests : Host
    {
        /// <summary>
        /// Looked up once by name so tests can ask Harmony which owners patch the stand's
        /// CanAttach.
        /// </summary>
        static readonly System.Reflection.MethodInfo CanAttach = AccessTools.Method(typeof(ItemStand), "CanAttach");

        [Fact]
        public void LoadPatchesTheStandAndARequireApiAboveTheCoreRefuses()
        {
            // The host's loader goes first so the load below happens while console output is
            // captured, and its log lines can be checked.
            UnityEngine.Object.Destroy(Loader);
            var log = new StringWriter();
            var was = Console.Out;
            Console.SetOut(log);
            var loader = World.Load();
            try
            {
                Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(CanAttach).Owners);
                // RequireApi refuses a version one above CorePlugin.Api and accepts exactly that
                // version; the refusal is expected to write the error line asserted at the end.
                Assert.False(CorePlugin.RequireApi(Plugin.PluginName, CorePlugin.Api + 1));
                Assert.True(CorePlugin.RequireApi(Plugin.PluginName, CorePlugin.Api));
            }
            finally
            {
                // Console output comes back and the extra loader is destroyed even when an
                // assertion above fails.
                Console.SetOut(was);
                UnityEngine.Object.Destroy(loader);
            }
            // The log is read only after Console.Out is restored, and must hold both the load
            // message and the Core's refusal.
            Assert.Contains("[Info   :BrasaVo Display Everything] BrasaVo Display Everything 1.0.0 loaded", log.ToString());
            Assert.Contains("[Error  :BrasaVo Core] BrasaVo Display Everything needs BrasaVo Core API 2", log.ToString());
        }

        [Fact]
        public void PlayerBuiltStandTakesAnythingCarriedWithAModel()
        {
            // The assertions expect a flat stand to take wood and the sword and to refuse the hair
            // item.
            var stand = Place(World.Flat);
            Assert.True(stand.CanAttach(World.Carried(World.Wood)));
            Assert.True(stand.CanAttach(World.Carried(World.Sword)));
            Assert.False(stand.CanAttach(World.Carried(World.Hair)));

            // A fresh crate has a box model, yet with its icons cleared it is refused; Ghost is
            // made without World.Box, unlike Fresh items, and is refused too.
            var noIcon = World.Carried(Fresh(Vector3.one * .2f));
            noIcon.m_shared.m_icons = new Sprite[0];
            Assert.False(stand.CanAttach(noIcon));
            Assert.False(stand.CanAttach(World.Carried(World.Item("Ghost", ItemDrop.ItemData.ItemType.Material).name)));
        }

        [Fact]
        public void StandsTheGameReservesKeepItsAnswer()
        {
            // Each stand differs from a plain flat stand in one way: a guardian power, auto
            // attach, or no Piece. On every one, wood is refused while the sword is still taken.
            var power = Place(World.Flat);
            power.m_guardianPower = new StatusEffect();
            var auto = Place(World.Flat);
            auto.m_autoAttach = true;
            var loose = Place(World.Flat);
            // DestroyImmediate, so the Piece is already gone when CanAttach runs below.
            UnityEngine.Object.DestroyImmediate(loose.GetComponent<Piece>());
            foreach (var stand in new[] { power, auto, loose })
            {
                Assert.False(stand.CanAttach(World.Carried(World.Wood)));
                Assert.True(stand.CanAttach(World.Carried(World.Sword)));
            }
        }

        [Fact]
        public void ItemsTheGameShowsKeepTheGameDisplay()
        {
            // The sword on a wall stand keeps the game's display: the shown copy has the attach
            // child's local position and rotation, scale one, and the pegs stay drawn.
            var sword = Show(World.Wall, World.Sword);
            var shown = World.Shown(sword).transform;
            var attach = ObjectDB.instance.GetItemPrefab(World.Sword).transform.Find("attach");
            Assert.False(World.Ours(sword, World.Sword));
            Assert.Equal(attach.localPosition, shown.localPosition);
            Assert.True(attach.localRotation == shown.localRotation);
            Assert.Equal(Vector3.one, shown.localScale);
            Assert.True(World.PegsDrawn(sword));

            // Which model is used depends on item and stand together: a fish on a wall and a
            // turnip on a flat stand keep the game's model, while the reverse pairs get the mod's.
            Assert.False(World.Ours(Show(World.Wall, World.FishItem), World.FishItem));
            Assert.False(World.Ours(Show(World.Flat, World.Turnip), World.Turnip));
            Assert.True(World.Ours(Show(World.Flat, World.FishItem), World.FishItem));
            Assert.True(World.Ours(Show(World.Wall, World.Turnip), World.Turnip));
        }

        [Fact]
        public void HorizontalStandLaysTheGroundModelDownFittedOnItsTop()
        {
            // Wood on a flat stand lies down. Its largest side fits 0.6, and its height is no more
            // than either other side. Its base sits at 0.4, centred on the attach point in x and
            // z, with the pegs hidden and the pedestal not stretched.
            var stand = Show(World.Flat, World.Wood);
            var box = World.Size(stand);
            var attach = stand.GetAttach(null).position;

            Assert.True(World.Ours(stand, World.Wood));
            Near(.6f, Biggest(box.size));
            Assert.True(box.size.y <= Math.Min(box.size.x, box.size.z) + .001f);
            Near(.4f, box.min.y);
            Near(attach.x, box.center.x);
            Near(attach.z, box.center.z);
            Assert.False(World.PegsDrawn(stand));
            Assert.False(World.Stretched(stand));

            // The shown copy is stripped: no scripts, joints, colliders, particle renderers or
            // equipoffset transform anywhere below it, inactive ones included.
            var shown = World.Shown(stand);
            Assert.Empty(shown.GetComponentsInChildren<MonoBehaviour>(true));
            Assert.Empty(shown.GetComponentsInChildren<Joint>(true));
            Assert.Empty(shown.GetComponentsInChildren<Collider>(true));
            Assert.Empty(shown.GetComponentsInChildren<ParticleSystemRenderer>(true));
            Assert.DoesNotContain(shown.GetComponentsInChildren<Transform>(true), t => t.name == "equipoffset");
        }

        [Fact]
        public void WallStandHangsTheGroundModelLikeAPlate()
        {
            // A 0.3 by 0.1 by 0.6 crate hangs like a plate. Its longest side goes up at 0.45, a
            // factor of 0.75, giving 0.225 across and 0.075 out. It is centred on the attach point
            // in x and y, with its back 0.05 in front of the stand.
            var stand = Show(World.Wall, Fresh(new Vector3(.3f, .1f, .6f)));
            var box = World.Size(stand);
            var attach = stand.GetAttach(null).position;

            Near(.45f, box.size.y);
            Near(.225f, box.size.x);
            Near(.075f, box.size.z);
            Near(attach.x, box.center.x);
            Near(attach.y, box.center.y);
            Near(stand.transform.position.z + .05f, box.min.z);
            Assert.False(World.PegsDrawn(stand));

            // A dandelion on a wall has its height as its biggest side.
            var plant = World.Size(Show(World.Wall, World.Dandelion));
            Assert.Equal(plant.size.y, Biggest(plant.size));
        }

        [Fact]
        public void MeasuresFromPicturesAndFromBoundsWithoutADevice()
        {
            // A box at (3, 1, 2) of size 0.2, 0.4, 0.6 is measured with forward out, up up and
            // right across; the expected reaches are offsets from its centre, half of its z, y and
            // x sizes.
            var thing = World.Box("thing", null, new Vector3(3, 1, 2), new Vector3(.2f, .4f, .6f));
            Assert.True(Drawn.Measure(null, thing, Vector3.forward, Vector3.up, Vector3.right, out var reach));
            Near(-.3f, reach.Out.x);
            Near(.3f, reach.Out.y);
            Near(.2f, reach.Up.y);
            Near(.1f, reach.Across.y);

            // With a Null graphics device Measure fails, yet a fresh item is fitted at once with
            // no frame waited, to the same 0.6 largest side and 0.4 base.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            try
            {
                Assert.False(Drawn.Measure(null, thing, Vector3.forward, Vector3.up, Vector3.right, out _));
                var stand = Place(World.Flat);
                Assert.True(World.PutUp(stand, Fresh(new Vector3(.2f, .3f, 1f))));
                Assert.False(World.Waiting(stand));
                var box = World.Size(stand);
                Near(.6f, Biggest(box.size));
                Near(.4f, box.min.y);
            }
            finally
            {
                // The device type and the box are restored and removed even when an assertion
                // fails.
                SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
                UnityEngine.Object.Destroy(thing);
            }
        }

        [Fact]
        public void MeasuresTwoAFrameAndDropsWhatWasTakenOffWhileWaiting()
        {
            // Five stands take fresh items in one frame; the first two are measured at once and
            // the last three wait.
            var stands = Enumerable.Range(0, 5).Select(_ => Place(World.Flat)).ToList();
            foreach (var stand in stands) Assert.True(World.PutUp(stand, Fresh(new Vector3(.3f, .1f, .2f))));
            Assert.Equal(new[] { false, false, true, true, true }, stands.Select(World.Waiting));

            // Taking the third off while it waits drops it. After one more frame nothing is shown
            // there, and both remaining stands are fitted, the last with its base at 0.4.
            stands[2].SetVisualItem(0);
            Engine.RunFrame();
            Assert.Null(World.Shown(stands[2]));
            Assert.False(World.Waiting(stands[3]));
            Assert.False(World.Waiting(stands[4]));
            Near(.4f, World.Size(stands[4]).min.y);
        }

        [Fact]
        public void TakingOffOrSwappingPutsPegsAndPedestalBack()
        {
            // A signpost stretches the pedestal; taking it off brings the pegs back and resets the
            // top part to scale one at local height 0.25.
            var off = Show(World.Flat, World.Signpost);
            var top = off.transform.Find("top");
            Assert.True(World.Stretched(off));
            off.SetVisualItem(0);
            Assert.True(World.PegsDrawn(off));
            Assert.Equal(Vector3.one, top.localScale);
            Assert.Equal(new Vector3(0, .25f, 0), top.localPosition);

            // Swapping to the sword by its stable hash restores pegs and pedestal as well.
            var swap = Show(World.Flat, World.Signpost);
            swap.SetVisualItem(World.Sword.GetStableHashCode());
            Assert.True(World.PegsDrawn(swap));
            Assert.False(World.Stretched(swap));

            var left = Show(World.Flat, World.Signpost);
            // Turning Enabled off through the plugin's config before taking the item off still
            // restores pegs and pedestal.
            Loader.GetComponent<Plugin>().Config.Bind("DisplayEverything", "Enabled", true, "").Value = false;
            left.SetVisualItem(0);
            Assert.True(World.PegsDrawn(left));
            Assert.False(World.Stretched(left));
        }

        [Fact]
        public void UnloadTakesEveryPatchOff()
        {
            // With the loader destroyed, no owner patches CanAttach, and the stands answer as
            // without the mod: wood refused and a wall turnip keeping the game's model.
            UnityEngine.Object.Destroy(Loader);
            Assert.Null(Harmony.GetPatchInfo(CanAttach)?.Owners.FirstOrDefault());
            Assert.False(Place(World.Flat).CanAttach(World.Carried(World.Wood)));
            Assert.False(World.Ours(Show(World.Wall, World.Turnip), World.Turnip));
        }
    }

    /// <summary>Job 9: the settings come from the plugin's config file.</summary>
    public class SettingsTests
    {
        [Fact]
        public void ConfigFileTurnsTheModOffOrMakesModelsSmaller()
        {
            // A temporary folder becomes the config path, so the file named by the plugin's GUID
            // is read by each Host built below.
            var folder = Directory.CreateTempSubdirectory().FullName;
            var was = BepInEx.Paths.ConfigPath;
            BepInEx.Paths.ConfigPath = folder;
            var file = Path.Combine(folder, Plugin.PluginGuid + ".cfg");
            try
            {
                File.WriteAllText(file, "[DisplayEverything]\nEnabled = false\n");
                // With Enabled false, wood is refused even on a flat stand.
                using (new Host()) Assert.False(World.Place(World.Flat, Vector3.zero).CanAttach(World.Carried(World.Wood)));

                // With MaxSize 0.3, wood's x size comes out near 0.3, instead of the 0.6 biggest
                // side the other tests expect.
                File.WriteAllText(file, "[DisplayEverything]\nMaxSize = 0.3\n");
                using (new Host())
                {
                    var stand = World.Place(World.Flat, new Vector3(0, 0, -5));
                    Assert.True(World.PutUp(stand, World.Wood));
                    Host.Fitted(stand);
                    Assert.InRange(World.Size(stand).size.x, .29f, .31f);
                }
            }
            finally
            {
                // Path restored and folder deleted even when a host or assertion fails.
                BepInEx.Paths.ConfigPath = was;
                Directory.Delete(folder, true);
            }
        }
    }
}
