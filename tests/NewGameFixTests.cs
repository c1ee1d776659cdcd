/*
 * Checks the icon repair plug-in. It must report the async icon path at load, fill in a run's
 * missing pickup icons, and give each queue button's Icon image the right sprite in every run,
 * including an image shown through an AsyncImage.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIns;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class NewGameFixTests
    {
        private static Image Icon(MPButton button) { return button.GetComponent<ChildLocator>().FindChild("Icon").GetComponent<Image>(); }

        private static MPButton[] QueueButtons() { return GameObject.Find("CommandQueueContainer").GetComponentsInChildren<MPButton>(true); }

        [Fact]
        public void Load_FindsTheAsyncIconPipeline()
        {
            Assert.Contains("[Info   : CommandQueue.NewGameFix] Loaded v1.0.3 (async icon pipeline: True)", Session.LoadLog);
        }

        [Fact]
        public void RunStart_BackfillsEveryMissingIcon_32PerFrame()
        {
            // Lunar items have no CommandQueue button, so only the backfill resolves their icons.
            Session.StartRun(extraItems: Enumerable.Range(0, 30).Select(i => ("Shard" + i, ItemTier.Lunar)).ToArray());
            // Nine default items plus thirty shards make 39 pickups; after a single 0.05 s step,
            // every icon carries its own tex-name-Icon sprite.
            Assert.Equal(7, PickupCatalog.allPickups.Count(d => d.iconSprite == null));

            GameHost.Advance(0.05f);
            Assert.All(PickupCatalog.allPickups, d => Assert.Equal("tex" + d.internalName + "Icon", d.iconSprite.name));
            Assert.Contains("Backfill done: resolved 39 icon(s)", Session.Log);
        }

        [Fact]
        public void Repair_FillsEmptyButtonsByPositionAndLocksGreyOnes_InEveryRun()
        {
            // Two runs in a row, so the repair must also hold after one run ends and a new one
            // begins.
            for (int run = 0; run < 2; run++)
            {
                Session.StartRun();
                GameHost.Advance(1f);
                // Boots is left out of the run, so its button shows the lock icon.
                Assert.All(QueueButtons(), b => Assert.Equal(
                    b.name == GameHost.DefaultLacking ? "texUnlockIcon" : "tex" + b.name + "Icon", Icon(b).sprite.name));
            }
        }

        [Fact]
        public void Repair_HandsAnAsyncImageItsReferenceOnce()
        {
            Session.StartRun();
            // A slot that loads through an AsyncImage, for an item whose icon is not resolved yet.
            Image icon = Icon(QueueButtons().Single(b => b.name == "Lens"));
            icon.sprite = null;
            icon.gameObject.AddComponent<AsyncImage>();
            PickupCatalog.GetPickupDef(GameHost.Pickup("Lens")).iconSprite = null;
            // AsyncImage restarts its 0.2 s wait on each new reference, so handing the reference
            // over every frame would keep the sprite from arriving within this second.
            GameHost.Advance(1f);
            Assert.Equal("texLensIcon", icon.sprite.name);
        }
    }
}
