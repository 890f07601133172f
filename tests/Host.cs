using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

// The plugin and its patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The game's world with the plugins loaded as BepInEx loads them, unloaded after the test.</summary>
    public class Host : IDisposable
    {
        /// <summary>
        /// Counts the crates made, so each Fresh name is new for the whole run: Crate1, Crate2, and
        /// so on.
        /// </summary>
        static int _made;
        /// <summary>
        /// Grows by 3 per stand and is never reset, so stands sit 3 apart along x, starting at x =
        /// 3.
        /// </summary>
        static float _x;

        protected readonly GameObject Loader;

        public Host()
        {
            World.Build();
            Loader = World.Load();
            // A frame of its own, so the measuring budget is whole.
            Engine.RunFrame();
        }

        public void Dispose()
        {
            for (var i = 0; i < 10; i++) Engine.RunFrame();
            UnityEngine.Object.Destroy(Loader);
        }

        /// <summary>A stand of that kind, put up away from the others.</summary>
        protected static ItemStand Place(string kind) => World.Place(kind, new Vector3(_x += 3f, 0, 5f));

        /// <summary>The item put up on a new stand of that kind, fitted.</summary>
        protected static ItemStand Show(string kind, string item)
        {
            var stand = Place(kind);
            Assert.True(World.PutUp(stand, item));
            Fitted(stand);
            return stand;
        }

        /// <summary>Runs frames until the stand's model is fitted, a few at most.</summary>
        internal static void Fitted(ItemStand stand)
        {
            // Five frames at most; the assert then fails if the model is still waiting.
            for (var i = 0; i < 5 && World.Waiting(stand); i++) Engine.RunFrame();
            Assert.False(World.Waiting(stand));
        }

        /// <summary>An item no test has measured yet: a box of that size, on the ground only.</summary>
        protected static string Fresh(Vector3 size)
        {
            var name = "Crate" + ++_made;
            World.Box("box", World.Item(name, ItemDrop.ItemData.ItemType.Material).transform, Vector3.zero, size);
            return name;
        }

        protected static void Near(float expected, float actual, float within = .01f) =>
            Assert.InRange(actual, expected - within, expected + within);

        protected static float Biggest(Vector3 v) => new[] { v.x, v.y, v.z }.Max();
    }
}
