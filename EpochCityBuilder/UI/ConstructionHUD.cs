/*
 * Builds and drives the construction HUD from the state of a BuildingPlacement. Start looks up
 * named elements in the UIDocument and builds one tool entry per placeable building, plus a road
 * entry and four zone entries. It then restores the pinned hotbar from PlayerPrefs, subscribes to
 * treasury, population and simulation events, and installs ContainsScreenPoint as the placement's
 * pointer-over-UI test. Each frame, Update polls the placement for the message, selection,
 * inspection, day and speed, and reads the digit hotkeys. The placement must be assigned,
 * serialized or through Configure, before Start runs, because Start dereferences it without a
 * check.
 */
using System.Collections.Generic;
using System.Globalization;
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.Construction;
using EpochCityBuilder.Economy;
using EpochCityBuilder.PopulationScene;
using EpochCityBuilder.Simulation;
using EpochCityBuilder.UICore;
using EpochCityBuilder.Zoning;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

namespace EpochCityBuilder.UI
{
    /// <summary>Polish city-builder HUD over the runtime UI Toolkit document.</summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed partial class ConstructionHUD : MonoBehaviour
    {
        /// <summary>
        /// Culture used by Format for "N0" output, so every money and count label gets Polish digit
        /// grouping and no decimals.
        /// </summary>
        private static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo("pl-PL");
        /// <summary>
        /// Index-aligned with speedButtons (speed1, speed2, speed4). RefreshSpeed compares
        /// Time.timeScale against this same array to highlight the active button.
        /// </summary>
        private static readonly float[] Speeds = { 1f, 2f, 4f };

        /// <summary>
        /// Read directly by Start, SetupInspection and Update. Configure can set it from code
        /// before Start.
        /// </summary>
        [SerializeField] private BuildingPlacement placement;

        /// <summary>
        /// Building entries come first, at the same index as placement.Buildings. This is why
        /// entries[placement.Selected] works in RefreshToolDetails, Update and
        /// SyncSelectionVisuals. Road and zone entries are appended after them.
        /// </summary>
        private readonly List<ToolEntry> entries = new List<ToolEntry>();
        private readonly List<RailCategory> categories = new List<RailCategory>();
        /// <summary>
        /// One element per hotbar slot, replaced wholesale by RebuildHotbar. Slots stay null until
        /// the first rebuild, so readers check for null.
        /// </summary>
        private readonly VisualElement[] slotElements = new VisualElement[HotbarModel.SlotCount];

        private VisualElement stats;
        private VisualElement feedback;
        private VisualElement overlay;
        private VisualElement rail;
        private VisualElement flyout;
        private VisualElement cards;
        private VisualElement hotbar;
        private VisualElement hotbarRow;
        private Label status;
        private Label cash;
        private Label transaction;
        private Label tool;
        private Label details;
        private Label flyoutTitle;
        private Label railTip;
        private Label populationValue;
        private Label capacityValue;
        private Label dayValue;
        private Label settlementValue;
        private Label familyBuildStatus;
        private Treasury treasury;
        private CityPopulation cityPopulation;
        private CitySimulation simulation;
        private int shownDay;
        private Label yearValue;
        private Label eraValue;
        private Button[] speedButtons;
        /// <summary>
        /// int.MinValue cannot match a real year, so the first RefreshDay always writes the year
        /// and era labels.
        /// </summary>
        private int shownYear = int.MinValue;
        private HotbarModel hotbarModel;
        private string openCategory;
        private string lastMessage;
        /// <summary>
        /// Change-detection cache for SyncSelectionVisuals. The null road flag and the -2 sentinels
        /// differ from the real "nothing selected" value of -1, so the first unforced call always
        /// repaints.
        /// </summary>
        private bool? lastRoadTool;
        private int lastSelection = -2;
        private int lastZone = -2;
        /// <summary>
        /// Frame stamp written by a slot's unpin button. The slot's own Clickable skips selection
        /// on that frame, so one click that hits the "x" does not also select the tool.
        /// </summary>
        private int suppressSlotClickFrame = -1;
        private Keyboard cachedKeyboard;
        private KeyControl[] digitKeys;
        private VisualElement inspector;
        private Label inspectedName;
        private Label inspectedType;
        private Label inspectedOwner;
        private Label inspectedResidents;
        private Label inspectedCost;
        private Label inspectedUpkeep;
        private Label inspectedStatus;
        private const string RoadId = "road";
        private const string HotbarPrefsKey = "ecb.hotbar.slots";
        /// <summary>
        /// Used when no hotbar has been saved yet. Ids must match ToolEntry.Id values, or FindEntry
        /// leaves the slot empty.
        /// </summary>
        private const string DefaultHotbar = "house,shop,workshop,road";
        /// <summary>
        /// Last snapshot shown in the inspector. RefreshInspection compares against it to skip
        /// relabelling on unchanged frames.
        /// </summary>
        private BuildingInspection? lastInspection;
        private CityCamera inspectionCamera;

        /// <summary>
        /// Runs at the end of Start, after placement is known. The inspector is refreshed both by
        /// the InspectionChanged event and by the per-frame poll in Update, so RefreshInspection
        /// has to be cheap when nothing changed.
        /// </summary>
        private void SetupInspection(VisualElement root)
        {
            inspector = root.Q("buildingInspector");
            inspectedName = root.Q<Label>("inspectedName");
            inspectedType = root.Q<Label>("inspectedType");
            inspectedOwner = root.Q<Label>("inspectedOwner");
            inspectedResidents = root.Q<Label>("inspectedResidents");
            inspectedCost = root.Q<Label>("inspectedCost");
            inspectedUpkeep = root.Q<Label>("inspectedUpkeep");
            inspectedStatus = root.Q<Label>("inspectedStatus");
            inspectionCamera = Object.FindAnyObjectByType<CityCamera>();
            root.Q<Button>("inspectorClose").clicked += placement.CloseInspection;
            root.Q<Button>("inspectorFocus").clicked += FocusInspectedBuilding;
            placement.InspectionChanged += RefreshInspection;
            RefreshInspection();
        }

        private void RefreshInspection()
        {
            // Guards calls that arrive before SetupInspection has resolved the panel.
            if (inspector == null) return;
            if (!placement.TryGetInspection(out BuildingInspection data))
            {
                inspector.AddToClassList("hidden");
                lastInspection = null;
                return;
            }
            inspector.RemoveFromClassList("hidden");
            // With no cached snapshot this yields default values. The lastInspection null check on
            // the next line keeps a default-looking snapshot from counting as "unchanged".
            BuildingInspection old = lastInspection ?? default;
            if (lastInspection != null && old.Root == data.Root && old.Name == data.Name && old.Residents == data.Residents &&
                old.Capacity == data.Capacity && old.ConstructionValue == data.ConstructionValue && old.UpkeepPerDay == data.UpkeepPerDay &&
                old.Id == data.Id && old.Category == data.Category && old.OwnerFamilyId == data.OwnerFamilyId)
                return;
            lastInspection = data;
            inspectedName.text = data.Name;
            // A positive family id means a family owns the building; zero or below is shown as
            // city-owned.
            inspectedOwner.text = data.OwnerFamilyId > 0 ? "Właściciel: Rodzina " + data.OwnerFamilyId : "Właściciel: miasto";
            // The three known ids get fixed type names; any other building shows its Category, or
            // a generic word when that is null.
            inspectedType.text = data.Id == "house" ? "Budynek mieszkalny" : data.Id == "shop" ? "Handel" : data.Id == "workshop" ? "Rzemiosło" : data.Category ?? "Budynek";
            inspectedResidents.text = data.Id == "house" ? "Mieszkańcy: " + Format(data.Residents) + " / " + Format(data.Capacity) : "Mieszkańcy: nie dotyczy";
            inspectedCost.text = "Wartość budowy: " + Format(data.ConstructionValue) + " den.";
            inspectedUpkeep.text = "Utrzymanie: " + Format(data.UpkeepPerDay) + " den. / dzień";
            // Only houses get an occupancy state. For example, capacity 4 with 2 residents is
            // "Zasiedlanie", 4 of 4 is "W pełni zasiedlony", and capacity 0 wins over any resident
            // count.
            inspectedStatus.text = data.Id != "house" ? "Postawiony" : (data.Capacity == 0 ? "Brak pojemności mieszkalnej" : data.Residents == 0 ? "Oczekuje na mieszkańców" : data.Residents < data.Capacity ? "Zasiedlanie" : "W pełni zasiedlony");
        }
        /// <summary>
        /// Assigns the placement controller. It must be called before Start, which reads the
        /// controller immediately.
        /// </summary>
        public void Configure(BuildingPlacement controller) { placement = controller; }

        private void Start()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            // The full-screen root ignores the pointer, so only real child panels can catch
            // clicks. Clicks elsewhere fall through to the world.
            root.pickingMode = PickingMode.Ignore;
            stats = root.Q("cityStats");
            feedback = root.Q("toolFeedback");
            overlay = root.Q("menuOverlay");
            rail = root.Q("categoryRail");
            flyout = root.Q("buildFlyout");
            cards = root.Q("buildCards");
            hotbar = root.Q("hotbar");
            hotbarRow = root.Q("hotbarRow");
            status = root.Q<Label>("statusLabel");
            cash = root.Q<Label>("cashLabel");
            transaction = root.Q<Label>("transactionLabel");
            tool = root.Q<Label>("toolLabel");
            details = root.Q<Label>("toolDetails");
            flyoutTitle = root.Q<Label>("flyoutTitle");
            railTip = root.Q<Label>("railTip");
            populationValue = root.Q<Label>("populationLabel");
            capacityValue = root.Q<Label>("capacityLabel");
            dayValue = root.Q<Label>("dayLabel");
            yearValue = root.Q<Label>("yearLabel");
            eraValue = root.Q<Label>("eraLabel");
            speedButtons = new[] { root.Q<Button>("speed1Button"), root.Q<Button>("speed2Button"), root.Q<Button>("speed4Button") };
            for (int i = 0; i < speedButtons.Length; i++)
            {
                // Copied into a per-iteration local so each handler captures its own speed.
                // Capturing i would leave every handler reading the final, out-of-range index.
                float speed = Speeds[i];
                if (speedButtons[i] != null) speedButtons[i].clicked += delegate { SetGameSpeed(speed); };
            }
            settlementValue = root.Q<Label>("settlementLabel");
            familyBuildStatus = root.Q<Label>("familyBuildStatus");

            // The treasury is used without a null check from here on. Population and simulation
            // are optional and guarded below.
            treasury = placement.Economy.Treasury;
            cityPopulation = placement.Population;
            simulation = placement.Simulation;
            // The catalog must exist before the rail and hotbar are built, because both look
            // entries up by id.
            BuildCatalog();
            BuildRail(root);
            root.Q<Button>("flyoutClose").clicked += CloseFlyout;

            // Restores the pinned slots as a serialized id list, falling back to DefaultHotbar
            // when nothing has been saved.
            hotbarModel = HotbarModel.Deserialize(PlayerPrefs.GetString(HotbarPrefsKey, DefaultHotbar));
            RebuildHotbar();

            treasury.BalanceChanged += OnBalanceChanged;
            // Each subscription is followed by an immediate refresh, so the labels are correct
            // before the first event fires.
            RefreshCash();
            if (cityPopulation != null) cityPopulation.PopulationChanged += OnPopulationChanged;
            RefreshPopulation();
            if (simulation != null) simulation.DaySettled += OnDaySettled;
            RefreshDay();

            // The pointer is blocked whenever it is over a UI panel.
            placement.PointerOverUI = IsPointerOverPanel;
            // Done last so the inspector can rely on the placement and the other panels already
            // being set up.
            SetupInspection(root);
        }

        /// <summary>
        /// Creates one entry per placement.Buildings element, keeping DefIndex equal to its array
        /// index. A building with no category is filed by FallbackCategory.
        /// </summary>
        private void BuildCatalog()
        {
            entries.Clear();
            PlaceableBuilding[] definitions = placement.Buildings;
            for (int i = 0; i < definitions.Length; i++)
            {
                PlaceableBuilding b = definitions[i];
                ToolEntry entry = new ToolEntry { Id = b.Id, Display = b.DisplayName,
                    Category = string.IsNullOrEmpty(b.Category) ? FallbackCategory(b.Id) : b.Category,
                    DefIndex = i, SizeCells = b.FootprintCells };
                // TryGetPrice writes straight into entry.Price. A building without a known price
                // still gets a card but shows "Niedostępny".
                entry.PriceKnown = placement.Economy.TryGetPrice(b.Id, out entry.Price);
                entries.Add(entry);
            }
            // The road's price is its cost per cell, so affordability checks only whether one new
            // cell can be paid for.
            entries.Add(new ToolEntry { Id = RoadId, Display = "Droga", Category = "Roads",
                Price = placement.RoadCostPerCell, PriceKnown = true });
            string[] zoneNames = { "Mieszkaniowa", "Handlowa", "Przemysłowa", "Działka rodzinna" };
            // Zone entries get ids "zone.0" to "zone.3". Their Zone index is cast to ZoneKind in
            // SelectEntry. With price 0 they are never marked unaffordable.
            for (int z = 0; z < zoneNames.Length; z++)
                entries.Add(new ToolEntry { Id = "zone." + z, Display = zoneNames[z], Category = "Zones",
                    Zone = z, PriceKnown = true });
        }

        /// <summary>
        /// Only "house" falls back to Housing; every other uncategorised id goes to Industry.
        /// </summary>
        private static string FallbackCategory(string id)
        {
            return id == "house" ? "Housing" : "Industry";
        }

        /// <summary>
        /// Linear search returning the first match. It returns null for ids no longer in the
        /// catalog, such as a stale saved hotbar id.
        /// </summary>
        private ToolEntry FindEntry(string id)
        {
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Id == id) return entries[i];
            return null;
        }

        /// <summary>
        /// The keys here must equal ToolEntry.Category values for the flyout to list anything.
        /// Mining and Food have no entries and are disabled.
        /// </summary>
        private void BuildRail(VisualElement root)
        {
            AddCategory(root, "railHousing", "Housing", "Mieszkania", true);
            AddCategory(root, "railIndustry", "Industry", "Handel i produkcja", true);
            AddCategory(root, "railRoads", "Roads", "Drogi", true);
            AddCategory(root, "railMining", "Mining", "Wydobywanie — wkrótce", false);
            AddCategory(root, "railFood", "Food", "Żywność — wkrótce", false);
            AddCategory(root, "railZones", "Zones", "Strefy", true);
        }

        /// <summary>
        /// Disabled categories are still recorded, so SyncRailState covers them, but they get no
        /// click or hover handlers. The named button must exist in the document.
        /// </summary>
        private void AddCategory(VisualElement root, string elementName, string key, string display, bool enabled)
        {
            Button button = root.Q<Button>(elementName);
            RailCategory category = new RailCategory { Key = key, Display = display, Button = button, Enabled = enabled };
            categories.Add(category);
            button.SetEnabled(enabled);
            if (!enabled) return;
            button.clicked += delegate { ToggleCategory(key); };
            button.RegisterCallback<PointerEnterEvent>(delegate { ShowRailTip(category); });
            button.RegisterCallback<PointerLeaveEvent>(delegate { railTip.RemoveFromClassList("visible"); });
        }

        private void ShowRailTip(RailCategory category)
        {
            railTip.text = category.Display;
            Rect worldBound = category.Button.worldBound;
            // The tooltip sits 8 px right of the rail's right edge and 12 px below the hovered
            // button's top, in panel coordinates.
            railTip.style.left = rail.worldBound.xMax + 8f;
            railTip.style.top = worldBound.yMin + 12f;
            railTip.AddToClassList("visible");
        }

        /// <summary>
        /// Clicking the open category again closes the flyout; any other category replaces its
        /// contents.
        /// </summary>
        private void ToggleCategory(string key)
        {
            if (openCategory == key)
            {
                CloseFlyout();
                return;
            }
            openCategory = key;
            RebuildFlyout();
            SyncRailState();
        }

        private void CloseFlyout()
        {
            openCategory = null;
            flyout.AddToClassList("hidden");
            SyncRailState();
        }

        private void SyncRailState()
        {
            for (int i = 0; i < categories.Count; i++)
                categories[i].Button.EnableInClassList("active-category", categories[i].Key == openCategory);
        }

        /// <summary>
        /// Recreates the cards for the open category. It then forces a selection sync so the new
        /// cards show the current tool as selected.
        /// </summary>
        private void RebuildFlyout()
        {
            flyout.RemoveFromClassList("hidden");
            RailCategory category = categories.Find(c => c.Key == openCategory);
            flyoutTitle.text = category != null ? category.Display : "";
            cards.Clear();
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Category == openCategory) cards.Add(CreateCard(entries[i]));
            RefreshAffordability();
            SyncSelectionVisuals(force: true);
        }

        private VisualElement CreateCard(ToolEntry entry)
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("ep-card");

            // The whole card is one non-focusable button that selects the tool. Labels inside
            // ignore picking so clicks on them reach this button.
            Button surface = new Button(() => SelectEntry(entry)) { focusable = false };
            surface.AddToClassList("card-hit");
            surface.Add(CreateGlyph(entry.Id));

            VisualElement meta = new VisualElement();
            meta.AddToClassList("card-meta");
            meta.pickingMode = PickingMode.Ignore;
            Label name = new Label(entry.Display);
            name.AddToClassList("card-name");
            name.AddToClassList("ep-strong");
            name.pickingMode = PickingMode.Ignore;
            meta.Add(name);
            VisualElement info = new VisualElement();
            info.AddToClassList("card-info");
            info.pickingMode = PickingMode.Ignore;
            Label cost = new Label();
            cost.AddToClassList("card-cost");
            cost.pickingMode = PickingMode.Ignore;
            info.Add(cost);
            // Footprint size is shown only for buildings; roads and zones have no fixed size.
            if (!entry.IsRoad && !entry.IsZone)
            {
                Label size = new Label(FormatSize(entry.SizeCells));
                size.AddToClassList("card-size");
                size.pickingMode = PickingMode.Ignore;
                info.Add(size);
            }
            meta.Add(info);
            surface.Add(meta);
            card.Add(surface);

            Button pin = new Button(() => TogglePin(entry)) { focusable = false };
            pin.AddToClassList("ep-pinbtn");
            VisualElement pinIcon = new VisualElement();
            pinIcon.AddToClassList("ep-icon");
            pinIcon.AddToClassList("ep-icon--pin");
            pinIcon.pickingMode = PickingMode.Ignore;
            pin.Add(pinIcon);
            card.Add(pin);

            // These references let RefreshAffordability and RefreshPinState update the card in
            // place without rebuilding it.
            entry.Card = card;
            entry.CostLabel = cost;
            entry.PinButton = pin;
            RefreshPinState(entry);
            return card;
        }

        /// <summary>Card thumbnail wrapping a glyph built from styled elements.</summary>
        private static VisualElement CreateGlyph(string id)
        {
            VisualElement thumb = new VisualElement();
            thumb.AddToClassList("card-thumb");
            thumb.pickingMode = PickingMode.Ignore;
            thumb.Add(BuildGlyph(id));
            return thumb;
        }

        private static VisualElement BuildGlyph(string id)
        {
            VisualElement glyph = new VisualElement();
            glyph.AddToClassList("ep-glyph");
            // Known ids get their own modifier class; any other id gets the generic class.
            glyph.AddToClassList(id == "house" || id == "shop" || id == "workshop" || id == RoadId ? "ep-glyph--" + id : "ep-glyph--generic");
            glyph.pickingMode = PickingMode.Ignore;
            if (id == "workshop")
            {
                VisualElement chimney = new VisualElement();
                chimney.AddToClassList("ep-glyph__chimney");
                chimney.pickingMode = PickingMode.Ignore;
                glyph.Add(chimney);
            }
            VisualElement roof = new VisualElement();
            roof.AddToClassList("ep-glyph__roof");
            roof.pickingMode = PickingMode.Ignore;
            VisualElement walls = new VisualElement();
            walls.AddToClassList("ep-glyph__walls");
            walls.pickingMode = PickingMode.Ignore;
            glyph.Add(roof);
            glyph.Add(walls);
            return glyph;
        }

        private void SelectEntry(ToolEntry entry)
        {
            // Zones take priority, then roads; anything else is selected by its position in
            // placement.Buildings.
            if (entry.IsZone) placement.SelectZone((ZoneKind)entry.Zone);
            else if (entry.IsRoad) placement.SelectRoad();
            else placement.Select(entry.DefIndex);
        }

        /// <summary>
        /// Unpins a pinned id, otherwise pins it. A negative result from Pin leaves prefs and
        /// visuals unchanged. Each successful change is saved at once and the whole hotbar rebuilt.
        /// </summary>
        private void TogglePin(ToolEntry entry)
        {
            if (hotbarModel.Contains(entry.Id))
            {
                hotbarModel.Unpin(entry.Id);
            }
            else if (hotbarModel.Pin(entry.Id) < 0)
            {
                return;
            }
            PlayerPrefs.SetString(HotbarPrefsKey, hotbarModel.Serialize());
            PlayerPrefs.Save();
            RefreshPinState(entry);
            RebuildHotbar();
        }

        private void RefreshPinState(ToolEntry entry)
        {
            // Cards built lazily per flyout mean PinButton may still be null here.
            entry.PinButton?.EnableInClassList("pinned", hotbarModel.Contains(entry.Id));
        }

        /// <summary>
        /// Rebuilds all slots from the model. A missing id becomes an empty slot. Affordability and
        /// selection are then reapplied, because the new elements start without those classes.
        /// </summary>
        private void RebuildHotbar()
        {
            hotbarRow.Clear();
            for (int i = 0; i < HotbarModel.SlotCount; i++)
            {
                string id = hotbarModel.IdAt(i);
                ToolEntry entry = id != null ? FindEntry(id) : null;
                slotElements[i] = CreateSlot(i, entry);
                hotbarRow.Add(slotElements[i]);
            }
            RefreshAffordability();
            SyncSelectionVisuals(force: true);
        }

        private VisualElement CreateSlot(int index, ToolEntry entry)
        {
            VisualElement slot = new VisualElement();
            slot.AddToClassList("ep-slot");

            // The key tag follows the digit row: index 0 shows "1" and index 9 shows "0", matching
            // the order of digitKeys in HandleHotkeys.
            Label key = new Label(((index + 1) % 10).ToString());
            key.AddToClassList("ep-keytag");
            key.AddToClassList("slot-key");
            key.pickingMode = PickingMode.Ignore;
            slot.Add(key);

            if (entry == null)
            {
                slot.AddToClassList("ep-slot--empty");
                return slot;
            }

            slot.Add(BuildGlyph(entry.Id));
            Label name = new Label(entry.Display);
            name.AddToClassList("slot-name");
            name.pickingMode = PickingMode.Ignore;
            slot.Add(name);

            // The frame stamp must be set before TogglePin, which rebuilds the hotbar during this
            // same click.
            Button unpin = new Button(() => { suppressSlotClickFrame = Time.frameCount; TogglePin(entry); }) { text = "x", focusable = false };
            unpin.AddToClassList("slot-unpin");
            slot.Add(unpin);

            slot.AddManipulator(new Clickable(() =>
            {
                if (suppressSlotClickFrame == Time.frameCount) return;
                SelectEntry(entry);
            }));
            return slot;
        }

        /// <summary>
        /// Empty slots and ids missing from the catalog are ignored, so pressing their digit does
        /// nothing.
        /// </summary>
        private void SelectSlot(int index)
        {
            string id = hotbarModel.IdAt(index);
            if (id == null) return;
            ToolEntry entry = FindEntry(id);
            if (entry != null) SelectEntry(entry);
        }

        private static string Format(long value) { return value.ToString("N0", NumberCulture); }
        /// <summary>
        /// Converts a footprint from cells to metres. A 2×3 footprint shows as (2·CellSize) ×
        /// (3·CellSize) m.
        /// </summary>
        private static string FormatSize(Vector2Int cells) { return (cells.x * BuildingPlacement.CellSize) + " × " + (cells.y * BuildingPlacement.CellSize) + " m"; }

        /// <summary>
        /// The cash label is always refreshed. The transaction line gets a Polish reason for known
        /// codes and a generic label otherwise. Only positive deltas get a "+", and a zero delta
        /// gets neither the credit nor the debit class.
        /// </summary>
        private void OnBalanceChanged(TreasuryTransaction change)
        {
            RefreshCash();
            // Any reason beginning with "land.family." counts as a family plot sale, whatever
            // follows the prefix.
            string reason = change.Reason.StartsWith("land.family.") ? "Sprzedaż działki rodzinie" :
                change.Reason == "build.house" ? "Budowa domu" :
                change.Reason == "build.shop" ? "Budowa sklepu" :
                change.Reason == "build.workshop" ? "Budowa warsztatu" :
                change.Reason == "build.road" ? "Budowa drogi" :
                change.Reason == "undo.house" ? "Cofnięcie domu" :
                change.Reason == "undo.shop" ? "Cofnięcie sklepu" :
                change.Reason == "undo.workshop" ? "Cofnięcie warsztatu" :
                "Zmiana budżetu";
            transaction.text = (change.Delta > 0 ? "+" : "") + Format(change.Delta) + " den.  " + reason;
            transaction.EnableInClassList("credit", change.Delta > 0);
            transaction.EnableInClassList("debit", change.Delta < 0);
        }

        /// <summary>
        /// Affordability and tool details both depend on the balance, so they are refreshed
        /// whenever the cash changes.
        /// </summary>
        private void RefreshCash()
        {
            if (cash == null || treasury == null) return;
            cash.text = Format(treasury.Balance);
            RefreshAffordability();
            RefreshToolDetails();
        }

        private void OnPopulationChanged(Population.PopulationChange change)
        {
            RefreshPopulation();
        }

        /// <summary>
        /// Ignored while time is stopped (scale 0 or below), so the speed buttons cannot unpause
        /// the game.
        /// </summary>
        private void SetGameSpeed(float speed)
        {
            if (Time.timeScale <= 0f) return;
            Time.timeScale = speed;
        }

        private void RefreshSpeed()
        {
            if (speedButtons == null) return;
            for (int i = 0; i < speedButtons.Length; i++)
                speedButtons[i]?.EnableInClassList("active", Mathf.Approximately(Time.timeScale, Speeds[i]));
        }

        /// <summary>
        /// Called every frame from Update, but the labels are written only when the year or day
        /// actually changes. The year and era are written together.
        /// </summary>
        private void RefreshDay()
        {
            if (dayValue == null || simulation == null) return;
            int year = simulation.Year;
            if (year != shownYear && yearValue != null && eraValue != null)
            {
                shownYear = year;
                yearValue.text = year.ToString(CultureInfo.InvariantCulture);
                eraValue.text = GameCalendar.NameOf(simulation.Era);
            }
            int day = simulation.CurrentDay;
            if (day == shownDay) return;
            shownDay = day;
            dayValue.text = day.ToString(NumberCulture);
        }

        private void OnDaySettled(int day, BudgetReport report)
        {
            if (settlementValue == null) return;
            // Example: tax 300 and upkeep 120 give "Dzień 5:  +300 podatki  −120 utrzymanie".
            // Unpaid upkeep is appended in parentheses.
            string text = "Dzień " + day + ":  +" + Format(report.TaxCollected) + " podatki  −" + Format(report.UpkeepPaid) + " utrzymanie";
            if (report.HasUnpaid) text += "  (nieopłacone: " + Format(report.UpkeepUnpaid) + ")";
            settlementValue.text = text;
            settlementValue.EnableInClassList("hidden", false);
            // Credit needs a positive net change with nothing unpaid. Debit shows on a loss or any
            // unpaid upkeep. Zero net with everything paid gets neither class.
            settlementValue.EnableInClassList("credit", report.NetChange > 0 && !report.HasUnpaid);
            settlementValue.EnableInClassList("debit", report.NetChange < 0 || report.HasUnpaid);
        }

        private void RefreshPopulation()
        {
            if (populationValue == null || capacityValue == null) return;
            // Shows 0 / 0 when no population component is present.
            int population = cityPopulation != null ? cityPopulation.TotalPopulation : 0;
            int capacity = cityPopulation != null ? cityPopulation.TotalCapacity : 0;
            populationValue.text = Format(population);
            capacityValue.text = "/ " + Format(capacity);
        }

        /// <summary>
        /// Marks cards and pinned slots red when a known, positive price exceeds the treasury.
        /// Zones and unpriced buildings are never marked.
        /// </summary>
        private void RefreshAffordability()
        {
            for (int i = 0; i < entries.Count; i++)
            {
                ToolEntry entry = entries[i];
                bool unaffordable = entry.PriceKnown && entry.Price > 0 && !treasury.CanAfford(entry.Price);
                if (entry.Card != null)
                {
                    entry.Card.EnableInClassList("unaffordable", unaffordable);
                    entry.CostLabel.text = CostText(entry, unaffordable);
                }
                int slot = hotbarModel.IndexOf(entry.Id);
                if (slot >= 0 && slotElements[slot] != null)
                    slotElements[slot].EnableInClassList("unaffordable", unaffordable);
            }
        }

        /// <summary>
        /// Checks run in order: zones, unknown price, shortfall, normal price. Example: price 500
        /// with balance 320 shows "Brakuje 180 den."
        /// </summary>
        private string CostText(ToolEntry entry, bool unaffordable)
        {
            if (entry.IsZone) return "Wyznaczenie: 0 den.";
            if (!entry.PriceKnown) return "Niedostępny";
            if (unaffordable) return "Brakuje " + Format(entry.Price - treasury.Balance) + " den.";
            return entry.IsRoad ? Format(entry.Price) + " den. za nowe pole" : Format(entry.Price) + " den.";
        }

        /// <summary>
        /// Zone tool first, then road, then building selection, matching the priority in
        /// SyncSelectionVisuals. The building branch relies on entries sharing indices with
        /// placement.Buildings.
        /// </summary>
        private void RefreshToolDetails()
        {
            if (placement.ZoneToolSelected)
            {
                string id = ZoningPlan.BuildingId(placement.SelectedZone);
                // The zone's building price is looked up by the building id tied to that zone. If
                // the lookup fails, price stays 0.
                placement.Economy.TryGetPrice(id, out long price);
                if (placement.SelectedZone == ZoneKind.PrivateHousing)
                    details.text = "Rodzina: grunt 50 den. + dom " + Format(price) + " den. z własnych 300 den.";
                else
                    details.text = "Strefa 0 den. • budynek " + Format(price) + " den. • do 1 / dzień";
                return;
            }
            if (placement.RoadToolSelected)
            {
                details.text = Format(placement.RoadCostPerCell) + " den. / pole";
                return;
            }
            if (placement.Selected >= 0)
            {
                ToolEntry entry = entries[placement.Selected];
                bool unaffordable = entry.PriceKnown && entry.Price > 0 && !treasury.CanAfford(entry.Price);
                details.text = CostText(entry, unaffordable) + "   " + FormatSize(entry.SizeCells);
                return;
            }
            details.text = "";
        }

        /// <summary>True while the pointer is over any visible HUD element.</summary>
        private bool IsPointerOverPanel()
        {
            return Mouse.current != null && ContainsScreenPoint(Mouse.current.position.ReadValue());
        }

        /// <summary>
        /// Always false before the hotbar is attached to a panel. Any point counts as over the UI
        /// while the menu overlay is shown. The hotbar, rail and stats are always tested; the
        /// flyout, inspector and feedback only when visible.
        /// </summary>
        public bool ContainsScreenPoint(Vector2 pointer)
        {
            if (hotbar?.panel == null) return false;
            if (!overlay.ClassListContains("hidden")) return true; // blocking modal overlay
            // Flips y from the pointer's bottom-left origin to the top-left origin used for the
            // panel conversion.
            pointer.y = Screen.height - pointer.y;
            Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(hotbar.panel, pointer);
            return hotbar.worldBound.Contains(panelPoint) || rail.worldBound.Contains(panelPoint) ||
                (!flyout.ClassListContains("hidden") && flyout.worldBound.Contains(panelPoint)) ||
                stats.worldBound.Contains(panelPoint) ||
                (inspector != null && !inspector.ClassListContains("hidden") && inspector.worldBound.Contains(panelPoint)) ||
                (!feedback.ClassListContains("hidden") && feedback.worldBound.Contains(panelPoint));
        }

        /// <summary>
        /// Polls state that has no event here: day, family build status, speed, inspection,
        /// hotkeys, message and selection. The guard skips everything until Start has resolved the
        /// labels.
        /// </summary>
        private void Update()
        {
            if (status == null || placement == null) return;
            RefreshDay();
            if (familyBuildStatus != null)
            {
                familyBuildStatus.text = placement.PrivateHousingStatus;
                familyBuildStatus.EnableInClassList("hidden", string.IsNullOrEmpty(placement.PrivateHousingStatus));
            }
            RefreshSpeed();
            RefreshInspection();
            HandleHotkeys();

            if (lastMessage != placement.Message)
            {
                lastMessage = placement.Message;
                // The idle "off" and "pick a building" messages are replaced by a friendlier
                // prompt when no tool is active. Other messages have their bullet separators
                // turned into double spaces.
                status.text = !placement.HasActiveTool && (lastMessage == "Budowanie wyłączone." || lastMessage == "Wybierz budynek, aby rozpocząć.")
                    ? "Wybierz, co powstanie w Twoim mieście."
                    : lastMessage.Replace(" • ", "  ");
            }
            SyncSelectionVisuals(force: false);
            bool unaffordable;
            // The feedback panel is marked red when the current tool cannot be paid for. For roads
            // this means one cell's cost.
            if (placement.RoadToolSelected)
                unaffordable = !treasury.CanAfford(placement.RoadCostPerCell);
            else
            {
                int index = placement.Selected;
                unaffordable = index >= 0 && entries[index].PriceKnown && entries[index].Price > 0 && !treasury.CanAfford(entries[index].Price);
            }
            feedback.EnableInClassList("unaffordable", unaffordable);

        }

        /// <summary>
        /// Ignored without focus, with placement input disabled, or behind the menu overlay. Key
        /// controls are cached per keyboard device and rebuilt when the device changes.
        /// </summary>
        private void HandleHotkeys()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || !Application.isFocused || !placement.InputEnabled) return;
            if (!overlay.ClassListContains("hidden")) return;
            if (cachedKeyboard != keyboard || digitKeys == null)
            {
                cachedKeyboard = keyboard;
                digitKeys = new KeyControl[] { keyboard.digit1Key, keyboard.digit2Key, keyboard.digit3Key, keyboard.digit4Key,
                    keyboard.digit5Key, keyboard.digit6Key, keyboard.digit7Key, keyboard.digit8Key, keyboard.digit9Key, keyboard.digit0Key };
            }
            for (int i = 0; i < digitKeys.Length; i++)
                if (digitKeys[i].wasPressedThisFrame) SelectSlot(i);
        }

        /// <summary>
        /// Selection priority is zone, then road, then building. Without force, nothing happens
        /// unless one of the three changed since the last call.
        /// </summary>
        private void SyncSelectionVisuals(bool force)
        {
            bool road = placement.RoadToolSelected;
            int index = placement.Selected;
            int zone = placement.ZoneToolSelected ? (int)placement.SelectedZone : -1;
            if (!force && lastRoadTool == road && lastSelection == index && lastZone == zone) return;
            lastZone = zone;
            lastRoadTool = road;
            lastSelection = index;

            // Zone ids are "zone.N" to match the entries built in BuildCatalog, so the same id
            // marks both the card and any pinned slot.
            string activeId = zone >= 0 ? "zone." + zone : road ? RoadId : (index >= 0 ? entries[index].Id : null);
            for (int i = 0; i < entries.Count; i++)
                entries[i].Card?.EnableInClassList("selected", entries[i].Id == activeId);
            for (int i = 0; i < slotElements.Length; i++)
                slotElements[i]?.EnableInClassList("selected", activeId != null && hotbarModel.IdAt(i) == activeId);

            tool.text = zone >= 0 ? FindEntry(activeId).Display : road ? "Drogi" : index >= 0 ? entries[index].Display : "Twoje miasto";
            // Feedback is hidden whenever the placement reports no active tool.
            feedback.EnableInClassList("hidden", !placement.HasActiveTool);
            RefreshToolDetails();
        }

        /// <summary>
        /// Detaches from every event source and clears the pointer test. This lets the placement
        /// and services outlive the HUD without calling into destroyed elements.
        /// </summary>
        private void OnDestroy()
        {
            if (placement != null) placement.InspectionChanged -= RefreshInspection;
            if (treasury != null) treasury.BalanceChanged -= OnBalanceChanged;
            if (cityPopulation != null) cityPopulation.PopulationChanged -= OnPopulationChanged;
            if (simulation != null) simulation.DaySettled -= OnDaySettled;
            if (placement != null) placement.PointerOverUI = null;
        }

        /// <summary>
        /// One selectable tool. DefIndex is -1 for road and zones, Zone is -1 for everything but
        /// zones, and Card, CostLabel and PinButton stay null until a card is built.
        /// </summary>
        private sealed class ToolEntry
        {
            public string Id;
            public string Display;
            public string Category;
            public long Price;
            public bool PriceKnown;
            public bool IsRoad => Id == RoadId;
            public Vector2Int SizeCells;
            public int DefIndex = -1;
            public bool IsZone => Zone >= 0;
            public int Zone = -1;
            public VisualElement Card;
            public Label CostLabel;
            public Button PinButton;
        }

        /// <summary>
        /// One rail button. Key must match ToolEntry.Category for the flyout to show entries.
        /// </summary>
        private sealed class RailCategory
        {
            public string Key;
            public string Display;
            public Button Button;
            public bool Enabled;
        }
    }
}
