/*
 * Calls the pieces the display rests on directly: the lying and hanging poses chosen from a size,
 * which parts of a wall stand count as pegs, how a pedestal part is raised and put back, the
 * plants' materials, and two fitted cases.
 */
using System.Linq;
using BrasaVo.DisplayEverything;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests : Host
    {
        /// <summary>
        /// Each case gives a size and a fish flag and expects the axis index pointing up and the
        /// one laid along, 0 for x, 1 for y, 2 for z; the fish turns its smallest side, z at 0.2,
        /// up.
        /// </summary>
        [Theory]
        [InlineData(.4f, .05f, .3f, false, 1, 0)]  // a thin slab lies on its thin side
        [InlineData(.1f, .5f, .1f, false, 0, 1)]   // a tall post, no thinner way, lies down along its height
        [InlineData(.3f, .25f, .2f, false, 1, 0)]  // a chunky block rests on its base, longer side along x
        [InlineData(.3f, .25f, .2f, true, 2, 0)]   // a fish always lies on its broad side
        public void LyingPose(float x, float y, float z, bool fish, int up, int along)
        {
            var pose = DisplayModels.Lying(new Vector3(x, y, z), null, fish);
            Assert.Equal((up, along), (pose.Up, pose.Along));
        }

        [Fact]
        public void FacesDecideWhichWayUpALumpLies()
        {
            // Given a faces vector of (0.01, 0.02, 0.06), the block that rests on y without one
            // turns z up and is marked Flat.
            var pose = DisplayModels.Lying(new Vector3(.3f, .25f, .2f), new Vector3(.01f, .02f, .06f), false);
            Assert.Equal((2, 0, true), (pose.Up, pose.Along, pose.Flat));
        }

        [Fact]
        public void HangingPose()
        {
            // A 0.3 by 0.25 by 0.05 panel hangs with z, its thinnest side, out and x up.
            var size = new Vector3(.3f, .25f, .05f);
            DisplayModels.Hang(size, null, DisplayModels.Lying(size, null, false), false, out var outAxis, out var upAxis);
            Assert.Equal((2, 0), (outAxis, upAxis));

            // A model the game stands up keeps standing, its thinner side out.
            var block = new Vector3(.3f, .25f, .2f);
            // The flag after the lying pose picks between the two for the same block: true keeps y
            // up, false gives x up.
            DisplayModels.Hang(block, null, DisplayModels.Lying(block, null, false), true, out outAxis, out upAxis);
            Assert.Equal((2, 1), (outAxis, upAxis));
            DisplayModels.Hang(block, null, DisplayModels.Lying(block, null, false), false, out outAxis, out upAxis);
            Assert.Equal((2, 0), (outAxis, upAxis));
        }

        [Fact]
        public void PegsReachTheAttachPointAndAreNotTheBody()
        {
            // Pegs.Of looks along forward and returns the two parts named peg between the stand
            // and its hook.
            var stand = Place(World.Wall);
            var hook = stand.GetAttach(null);
            Assert.Equal(new[] { "peg", "peg" }, Pegs.Of(stand.transform, hook, Vector3.forward).Select(r => r.name));

            // The biggest part never counts, however far it reaches.
            stand.transform.Find("plaque").localScale = new Vector3(1, 1, 3);
            // Stretching the plaque to three times its depth leaves that answer unchanged.
            Assert.Equal(new[] { "peg", "peg" }, Pegs.Of(stand.transform, hook, Vector3.forward).Select(r => r.name));
        }

        [Fact]
        public void PedestalStretchesUpKeepingItsBottomAndPutsBack()
        {
            // Raising by 0.15 keeps the top part's bottom in place and makes it 0.3 + 0.15 = 0.45
            // tall; PutBack restores the 0.3.
            var stand = Place(World.Flat);
            var top = stand.transform.Find("top").GetComponent<Renderer>();
            var bottom = top.bounds.min.y;
            Pedestals.Raise(stand.transform, top, .15f);
            Near(bottom, top.bounds.min.y, .0001f);
            Near(.45f, top.bounds.size.y, .0001f);

            Pedestals.PutBack(stand.transform);
            Near(.3f, top.bounds.size.y, .0001f);
            Near(bottom, top.bounds.min.y, .0001f);

            // A canted part is not guessed at.
            top.transform.localRotation = Quaternion.Euler(0, 0, 30);
            var canted = top.transform.localScale;
            // Tilted 30 degrees about z, the top part keeps its scale through Raise.
            Pedestals.Raise(stand.transform, top, .15f);
            Assert.Equal(canted, top.transform.localScale);
        }

        [Fact]
        public void PlantsGetPlainStandardMaterials()
        {
            // Every material on the shown dandelion is a Standard shader material named
            // dandelion_display with cutoff 0.3.
            var materials = World.Shown(Show(World.Flat, World.Dandelion)).GetComponentsInChildren<Renderer>()
                .SelectMany(r => r.sharedMaterials).ToList();
            Assert.NotEmpty(materials);
            Assert.All(materials, m => Assert.Equal(("Standard", "dandelion_display", .3f), (m.shader.name, m.name, m.GetFloat("_Cutoff"))));
        }

        [Fact]
        public void AModelBelowTheFootStretchesThePedestalToCarryIt()
        {
            // A signpost reaching below the foot stretches the pedestal so the model's bottom sits
            // at height 0.
            var stand = Show(World.Flat, World.Signpost);
            Assert.True(World.Stretched(stand));
            Near(0f, World.Size(stand).min.y);
        }

        [Fact]
        public void AFishWithTheGameAttachModelKeepsItsSize()
        {
            // A fish on a flat stand uses the mod's model, yet its biggest side stays 0.8.
            var stand = Show(World.Flat, World.FishItem);
            Assert.True(World.Ours(stand, World.FishItem));
            Near(.8f, Biggest(World.Size(stand).size));
        }
    }
}
