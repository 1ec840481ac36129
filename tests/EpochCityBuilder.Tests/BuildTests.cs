/*
 * Drives a fresh city through the engine host as a player would (picking tools by clicks and keys,
 * placing and undoing buildings, dragging roads, opening the inspector) and then checks placement,
 * treasury and shown labels. The expected balances follow from a start of 1000. Index 0 is the
 * house at 100, index 1 the shop at 150, the workshop costs 250 and each new road cell costs 10,
 * as the assertions below add up.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.Construction;
using EpochCityBuilder.World;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Placing buildings, roads, undo, inspecting.
    public class BuildTests
    {
        static GridCell C(int x, int z) => new GridCell(x, z);

        /// <summary>
        /// Scans corner cells 0 to 62 on both axes, row by row. For each it asks whether a house
        /// (index 0, no turn) may stand there, and returns the first cell refused with exactly that
        /// reason. If no cell is refused with it, the test fails naming the reason.
        /// </summary>
        static Vector2Int FirstRefused(BuildingPlacement placement, string reason)
        {
            for (int z = 0; z < 63; z++)
                for (int x = 0; x < 63; x++)
                    if (!placement.CanPlace(0, new Vector2Int(x, z), 0, out string why, out _, out _) && why == reason)
                        return new Vector2Int(x, z);
            throw new InvalidOperationException("No cell refused with: " + reason);
        }

        [Fact]
        public void PickedBuildingIsRotatedPlacedByAClickAndPaid()
        {
            var placement = Engine.NewCity();
            EngineHost.Click("railIndustry");
            Assert.Equal("Handel i produkcja", Engine.Text("flyoutTitle"));
            Assert.Contains(EngineHost.Shown(), e => e.text == "250 den.");
            EngineHost.Click("Warsztat");
            EngineHost.Step(Engine.Frame);
            Assert.Equal(2, placement.Selected);
            Assert.Equal("Warsztat", Engine.Text("toolLabel"));

            // One press of r gives the workshop one turn before the click at cell 32,32 places it.
            Engine.Key("r");
            Engine.ClickAt(Engine.Ground(placement, 32, 32));

            // With one turn the footprint reaches one cell over and two up, but not two over.
            // Offsets are taken from the returned cell rather than from 32,32.
            var (id, cell, turns, _) = Assert.Single(placement.PlacedBuildings());
            Assert.Equal("workshop", id);
            Assert.Equal(1, turns);
            Assert.True(placement.Occupancy.IsOccupied(C(cell.x + 1, cell.y + 2)));
            Assert.False(placement.Occupancy.IsOccupied(C(cell.x + 2, cell.y)));
            // 1000 less the 250 shown in the flyout leaves 750.
            Assert.Equal(750, placement.Economy.Balance);
            Assert.Equal("750", Engine.Text("cashLabel"));
            Assert.Equal("-250 den.  Budowa warsztatu", Engine.Text("transactionLabel"));

            // digit1 picks index 0, and the shop button later picks index 1. The shop's 150 takes
            // 750 down to 600.
            Engine.Key("digit1");
            Assert.Equal(0, placement.Selected);
            EngineHost.Click("flyoutClose");
            EngineHost.Click("Sklep");
            Assert.Equal(1, placement.Selected);
            Engine.ClickAt(Engine.Ground(placement, 26, 26));
            Assert.Equal(600, placement.Economy.Balance);
        }

        [Fact]
        public void BadSpotsAreRefusedWithTheirReasonAndCostNothing()
        {
            var placement = Engine.NewCity();
            var terrain = Engine.Find<SeededTerrain>();
            Assert.True(placement.TryPlace(0, new Vector2Int(30, 30), 0));

            // The shop cornered at 31,31 overlaps the house at 30,30.
            Assert.False(placement.TryPlace(1, new Vector2Int(31, 31), 0));
            Assert.Equal("To miejsce jest już zajęte.", placement.Message);
            Vector2Int wet = FirstRefused(placement, "Nie można budować na wodzie.");
            Assert.False(placement.TryPlace(0, wet, 0));
            Assert.Equal("Nie można budować na wodzie.", placement.Message);
            Vector2Int steep = FirstRefused(placement, "Teren jest zbyt nierówny.");
            Assert.False(placement.TryPlace(0, steep, 0));
            // Samples a 9 by 9 grid of surface heights every 2 units from the refused cell's
            // corner, at 8 units per cell. It expects more than 2 units between the lowest and
            // highest sample.
            float low = float.MaxValue, high = float.MinValue;
            for (int i = 0; i <= 8; i++)
                for (int j = 0; j <= 8; j++)
                {
                    float h = terrain.SurfaceHeight(new Vector3(steep.x * 8 + i * 2, 0, steep.y * 8 + j * 2));
                    low = Math.Min(low, h);
                    high = Math.Max(high, h);
                }
            Assert.True(high - low > 2f);
            // A house cornered on column 63 is refused as over the map's edge.
            Assert.False(placement.TryPlace(0, new Vector2Int(63, 10), 0));
            Assert.Equal("Poza granicą mapy.", placement.Message);
            // Only the first house was charged; each refusal cost nothing.
            Assert.Equal(900, placement.Economy.Balance);

            // Leaves 50 of 900, which is 50 short of the house's 100. toolDetails reports that
            // shortfall in its part before the three spaces.
            placement.Economy.Treasury.TrySpend(850, "test");
            Engine.Key("digit1");
            Engine.Run(2 * Engine.Frame);
            Assert.Equal("Brakuje 50 den.", Engine.Text("toolDetails").Split("   ")[0]);
            Assert.False(placement.TryPlace(0, new Vector2Int(26, 26), 0));
            Assert.Equal("Za mało gotówki. Koszt: 100.", placement.Message);
            // The refusal reaches the status label after a further frame.
            Engine.Run(Engine.Frame);
            Assert.Equal("Za mało gotówki. Koszt: 100.", Engine.Text("statusLabel"));
            Assert.Equal(1, placement.Count);
        }

        [Fact]
        public void DraggedRoadsChargeNewCellsAndGetEraTilesWithLamps()
        {
            var placement = Engine.NewCity();
            Engine.Key("digit4");
            Assert.True(placement.RoadToolSelected);

            // 28 to 34 on row 30 is seven cells at 10 each, so 70 is charged and 1000 becomes 930.
            Engine.Drag(placement, C(28, 30), C(34, 30));
            Assert.Equal(7, placement.RoadCount);
            Assert.Equal(930, placement.Economy.Balance);
            Assert.Equal("Zbudowano drogę. Koszt: 70.", placement.Message);
            // 34,30 is already road, so only 31 to 33 are new: three cells for 30, leaving 900
            // with ten roads in all.
            Engine.Drag(placement, C(34, 30), C(34, 33));
            Assert.Equal(10, placement.RoadCount);
            Assert.Equal(900, placement.Economy.Balance);

            // Keeps tiles whose names start with "Droga 3", which takes in x from 30 to 39. Tile
            // 34,33 must carry the era-0 dirt-road material.
            var tiles = new List<Transform>(Array.FindAll(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name.StartsWith("Droga 3")));
            Assert.Contains(tiles, t => t.name == "Droga 34,33" && t.GetComponent<MeshRenderer>().sharedMaterial.name == "Droga gruntowa");
            Assert.True(placement.LampCount > 0);
            Assert.Contains(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name.StartsWith("Latarnia"));
            Assert.Equal(0, placement.RoadEraAt(C(34, 33)));
        }

        [Fact]
        public void RoadsAreRefusedOverBuildingsWaterAndUnevenGround()
        {
            var placement = Engine.NewCity();
            placement.TryPlace(0, new Vector2Int(30, 30), 0);
            Engine.Key("digit4");

            // Row 31 from 28 to 33 runs through the house cornered at 30,30. The whole drag is
            // refused, no cell is laid and nothing is charged.
            Engine.Drag(placement, C(28, 31), C(33, 31));
            Assert.Equal("Droga koliduje z budynkiem.", placement.Message);
            Assert.Equal(0, placement.RoadCount);
            Assert.Equal(900, placement.Economy.Balance);

            // -1,-1 marks that no wet cell has been found yet. Both loops stop at the first cell
            // whose 1 by 1 area is on water.
            GridCell wetCell = C(-1, -1);
            for (int z = 0; z < 64 && wetCell.X < 0; z++)
                for (int x = 0; x < 64 && wetCell.X < 0; x++)
                    if (placement.OnWater(new Vector2Int(x, z), Vector2Int.one)) wetCell = C(x, z);
            placement.CancelTool();
            placement.SelectRoad();
            // A drag that starts and ends on one cell asks for a single-cell road there.
            Engine.Drag(placement, wetCell, wetCell);
            Assert.Equal("Droga nie może biec przez wodę.", placement.Message);
            Assert.Equal(0, placement.RoadCount);
        }

        [Fact]
        public void BackspaceUndoesTheNewestBuildingAndRefundsIt()
        {
            var placement = Engine.NewCity();
            placement.TryPlace(0, new Vector2Int(30, 30), 0);
            placement.TryPlace(1, new Vector2Int(26, 26), 0);
            Assert.Equal(750, placement.Economy.Balance);

            // Undoes the shop, the newest building: its 150 is refunded (750 back to 900) and
            // 26,26 is freed.
            Engine.Key("backspace");
            Assert.Equal(900, placement.Economy.Balance);
            var (id, _, _, _) = Assert.Single(placement.PlacedBuildings());
            Assert.Equal("house", id);
            Assert.False(placement.Occupancy.IsOccupied(C(26, 26)));
            // The first press refunds the house (900 to 1000); the second finds nothing left to
            // undo.
            Engine.Key("backspace");
            Engine.Key("backspace");
            Assert.Equal(1000, placement.Economy.Balance);
            Assert.Equal("Nie ma budynku do cofnięcia.", placement.Message);
            Assert.Equal(0, placement.Population.TotalCapacity);
        }

        [Fact]
        public void ClickedBuildingOpensTheInspectorWhichClosesAndFocusesTheCamera()
        {
            var placement = Engine.NewCity();
            placement.TryPlace(0, new Vector2Int(34, 30), 0);
            GameObject house = placement.PlacedBuildings()[0].root;

            Engine.ClickAt(house.transform.position + Vector3.up * 4f);

            Assert.True(placement.HasInspection);
            Assert.Equal("Budynek mieszkalny", Engine.Text("inspectedType"));
            Assert.Equal("Właściciel: miasto", Engine.Text("inspectedOwner"));
            // Residents read 0 of 4: the house holds four and none have arrived.
            Assert.Equal("Mieszkańcy: 0 / 4", Engine.Text("inspectedResidents"));
            Assert.Equal("Wartość budowy: 100 den.", Engine.Text("inspectedCost"));
            Assert.Equal("Utrzymanie: 2 den. / dzień", Engine.Text("inspectedUpkeep"));
            Assert.Equal("Oczekuje na mieszkańców", Engine.Text("inspectedStatus"));

            // Centres the camera on the house in x and z, to three decimals, at distance 64.
            EngineHost.Click("inspectorFocus");
            var camera = Engine.Find<CityCamera>();
            Assert.Equal(house.transform.position.x, camera.Focus.x, 3);
            Assert.Equal(house.transform.position.z, camera.Focus.z, 3);
            Assert.Equal(64f, camera.Distance, 3);

            EngineHost.Click("inspectorClose");
            // The inspector is checked closed only after a frame has run.
            Engine.Run(Engine.Frame);
            Assert.False(placement.HasInspection);
            Assert.False(Engine.Shown("inspectedType"));
            // A click on empty ground at 20,20 leaves the inspector closed.
            Engine.ClickAt(Engine.Ground(placement, 20, 20));
            Assert.False(placement.HasInspection);
        }
    }
}
