using System;
using System.Collections.Generic;
using System.IO;
using ItemDisplayFix.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace ItemDisplayFix.Tests
{
    /// <summary>A template that has no PopulateDisplays, so only Start can fill it.</summary>
    public static class NoPopulateItemDisplays
    {
        public static Dictionary<string, GameObject> itemDisplayPrefabs = new Dictionary<string, GameObject>();
    }

    /// <summary>
    /// The plug-in keeps process-wide state and builds once, so one world is set up once for all
    /// tests: the host's bodies, then the plug-in added and started as the loader and engine do.
    /// </summary>
    public class World
    {
        public readonly string Log;

        public World()
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Host.Setup();
                Host.StartPlugin();
            }
            finally { Console.SetOut(console); }
            Log = log.ToString();
        }
    }

    public class JobTests : IClassFixture<World>
    {
        readonly World world;

        public JobTests(World world)
        {
            this.world = world;
        }

        static ItemDisplayRule[] Rules(string body)
        {
            ModelLocator ml = (ModelLocator)LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + body).GetComponent("ModelLocator");
            CharacterModel cm = (CharacterModel)ml.modelTransform.GetComponent("CharacterModel");
            return cm.itemDisplayRuleSet.keyAssetRuleGroups[0].displayRuleGroup.rules;
        }

        [Fact]
        public void PopulateDisplaysFillsTheTemplateAndKeepsItsOwnEntries()
        {
            OtherModItemDisplays.itemDisplayPrefabs.Clear();
            OtherModItemDisplays.PopulateDisplays();

            Dictionary<string, GameObject> map = OtherModItemDisplays.itemDisplayPrefabs;
            Assert.Equal(new[] { "displaybackpack", "displaycommandohat", "displayhuntressbow" }, new SortedSet<string>(map.Keys));
            Assert.Equal("OtherModCommandoHat", map["displaycommandohat"].name);
            Assert.Equal("DisplayHuntressBow", map["displayhuntressbow"].name);
        }

        [Fact]
        public void StartFillsATemplateWithoutPopulateDisplays()
        {
            Assert.Equal(new[] { "displaybackpack", "displaycommandohat", "displayhuntressbow" },
                new SortedSet<string>(NoPopulateItemDisplays.itemDisplayPrefabs.Keys));
        }

        [Fact]
        public void RuleWithOnlyAnAddressIsRepairedInTheBodysRuleSet()
        {
            Assert.Equal("DisplayBackpack", Rules("CommandoBody")[1].followerPrefab.name);
            Assert.Null(Rules("HuntressBody")[1].followerPrefab);
            Assert.Contains("[Info:ItemDisplayFix] ItemDisplayFix: 3 model item ditemukan, 1 aturan display diperbaiki.", world.Log);
            // The bodies the game lacks are skipped without an error.
            Assert.DoesNotContain("[Debug:", world.Log);
        }
    }
}
