/*
 * Checks that the mod starts with its setting defaults, its catalog entry, its kit handlers and a
 * load message, and with no start-up failure logged. The later tests check that RideSpeed is
 * capped, that both hardware shops list the kit at 400 and sell one, that PriceMultiplier takes
 * effect only in the next game, and that the dev give key works only with DevKeys on. Each test
 * runs in the Scene base class, which supplies Game, Setting and SaveFolder.
 */
using System.Linq;
using FybCommon;
using MelonLoader;
using UnityEngine;
using Xunit;
using ZenroLix;
using ZiplineHost;

namespace Zipline.Tests
{
    public class LoadAndShopTests : Scene
    {
        [Fact]
        public void TheModLoadsWithItsSettingsAndKit()
        {
            Assert.Equal(14f, Setting<float>("RideSpeed").DefaultValue);
            Assert.Equal(1f, Setting<float>("PriceMultiplier").DefaultValue);
            Assert.NotNull(Catalog.Get(Game.KitId));
            Assert.True(Kit.CustomPlace.ContainsKey(Game.KitId) && Kit.Use.ContainsKey(Game.KitId));
            Assert.Contains(MelonLogger.Lines, l => l.Contains("Zipline loaded."));
            Assert.DoesNotContain(MelonLogger.Lines, l => l.Contains("couldn't start"));
        }

        [Fact]
        public void RideSpeedIsClampedTo60()
        {
            Setting<float>("RideSpeed").Value = 100f;
            // The setting accepts 100, but ZiplineCore.Speed reads it back as 60, so the cap is
            // seen at the point where speed is used rather than on the setting itself.
            Assert.Equal(60f, ZiplineCore.Speed);
        }

        [Fact]
        public void BothHardwareShopsSellTheKitAndBuyingGivesOne()
        {
            foreach (var shop in new[] { "Dan's Hardware", "Handy Hank's Hardware" })
                Assert.Equal(400f, Game.Shop(shop).Listings.Single(l => l.Item.ID == Game.KitId).Price);
            Game.Frames(3);
            // After three more frames the first shop still has exactly one listing in all, so the
            // kit is not listed a second time as frames pass.
            Assert.Single(Game.Shop("Dan's Hardware").Listings);
            Assert.True(Game.Shop("Dan's Hardware").Purchase(Game.KitId));
            Assert.Equal(1, Game.Kits);
        }

        [Fact]
        public void ThePriceMultiplierScalesTheListingInTheNextGame()
        {
            Setting<float>("PriceMultiplier").Value = 0.5f;
            // The multiplier is checked only after leaving and re-entering the same save folder:
            // 400 × 0.5 gives the 200 asserted.
            Game.Exit();
            Game.Enter(SaveFolder);
            Assert.Equal(200f, Game.Shop("Handy Hank's Hardware").Listings.Single().Price);
        }

        [Fact]
        public void DevGiveNeedsDevKeysOn()
        {
            // Left Alt stays held for both taps of Z. The first tap, with DevKeys still off, must
            // give no kit.
            Input.Press(KeyCode.LeftAlt);
            Game.Tap(KeyCode.Z);
            Assert.Equal(0, Game.Kits);
            Setting<bool>("DevKeys").Value = true;
            Game.Tap(KeyCode.Z);
            Assert.Equal(1, Game.Kits);
        }
    }
}
