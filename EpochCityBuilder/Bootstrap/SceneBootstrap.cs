/*
 * Install hooks the engine's scene-loaded event before the first scene loads, and each load is
 * then matched by name to BuildMainMenu or BuildCity. BuildCity creates objects inactive, adds
 * their components, and gives them their collaborators and materials through Configure calls. It
 * then activates the root objects in one fixed order. Plain makes each material, and Part with the
 * two model builders assembles cube models. One lazily created PanelSettings is shared by both
 * user interface documents.
 */
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.Citizens;
using EpochCityBuilder.Construction;
using EpochCityBuilder.PopulationScene;
using EpochCityBuilder.SaveSystem;
using EpochCityBuilder.Simulation;
using EpochCityBuilder.UI;
using EpochCityBuilder.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace EpochCityBuilder.Bootstrap
{
    /// <summary>
    /// The game's start: the two scenes are not assets but are built here from code when the
    /// engine loads them by name. Every object is created inactive, configured through its
    /// Configure methods, then activated, so each Awake sees its configuration; serialized fields
    /// keep their defaults. The art is placeholder: plain coloured materials and cube models.
    /// </summary>
    public static class SceneBootstrap
    {
        /// <summary>
        /// OnSceneLoaded compares scene names to these two constants with exact, case-sensitive
        /// string equality, so a scene loaded under any other name gets nothing built.
        /// </summary>
        public const string MainMenuScene = "MainMenu";
        public const string GameScene = "TerrainPrototype";

        // Shared by every document, as a panel settings asset would be.
        private static PanelSettings panelSettings;

        /// <summary>
        /// BeforeSceneLoad puts the handler in place before the first scene's load event fires, so
        /// the first scene is built the same way as any later one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Install runs once per start-up, so the handler is subscribed once; a second
            // subscription would build every scene twice.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The load mode is not checked, so loading either scene additively builds it again.
            if (scene.name == MainMenuScene) BuildMainMenu();
            else if (scene.name == GameScene) BuildCity();
        }

        private static void BuildMainMenu()
        {
            GameObject menu = Inactive("Menu główne");
            AddDocument(menu, "UI/MainMenu");
            menu.AddComponent<MainMenuController>();
            menu.SetActive(true);
        }

        private static void BuildCity()
        {
            GameObject sunObject = Inactive("Słońce");
            // The light is added while the object is inactive, so its settings are in place before
            // activation.
            sunObject.AddComponent<Light>().type = LightType.Directional;

            // The terrain first (execution order -100), then the features shaped by it.
            GameObject ground = Inactive("Teren");
            var terrain = ground.AddComponent<SeededTerrain>();
            ground.AddComponent<WorldFeatures>().Configure(terrain);
            var grass = ground.AddComponent<InfiniteGrassField>();
            grass.Configure(terrain);
            // The water material's alpha of 0.6 makes it the only translucent material the terrain
            // object receives.
            grass.ConfigureWater(Plain("Woda", new Color(0.18f, 0.42f, 0.55f, 0.6f)));

            GameObject cameraObject = Inactive("Main Camera");
            // Camera.main returns the first enabled camera tagged MainCamera, so this tag is what
            // lets other code find the city camera that way.
            cameraObject.tag = "MainCamera";
            var view = cameraObject.AddComponent<Camera>();
            var cityCamera = cameraObject.AddComponent<CityCamera>();
            cityCamera.Configure(terrain, view);

            // This parent object is never activated here, so the lamp and lamplighter models built
            // under it stay inactive and unseen.
            Transform models = Inactive("Modele (wzorce)").transform;
            GameObject city = Inactive("Miasto");
            var economy = city.AddComponent<CityEconomy>();
            var population = city.AddComponent<CityPopulation>();
            var simulation = city.AddComponent<CitySimulation>();
            simulation.Configure(population);
            var placement = city.AddComponent<BuildingPlacement>();
            // The placement receives a translucent green and a translucent red material (alpha
            // 0.5), then an opaque grey one, then an array of three opaque building materials.
            placement.Configure(terrain, view, Plain("Poprawne miejsce", new Color(0.3f, 0.85f, 0.35f, 0.5f)),
                Plain("Złe miejsce", new Color(0.9f, 0.25f, 0.2f, 0.5f)), Plain("Fundament", new Color(0.55f, 0.52f, 0.48f)),
                new[] { Plain("Dom", new Color(0.72f, 0.5f, 0.32f)), Plain("Sklep", new Color(0.35f, 0.5f, 0.75f)), Plain("Warsztat", new Color(0.6f, 0.42f, 0.3f)) });
            placement.ConfigureEconomy(economy);
            placement.ConfigurePopulation(population);
            placement.ConfigureSimulation(simulation);
            // Both arrays hold four entries. The lamp at index i is built by Lamp with era i, and
            // the pole heights rise from 2.2 at era 0 to 5 at era 3.
            placement.ConfigureEraRoads(
                new[] { Plain("Droga gruntowa", new Color(0.5f, 0.4f, 0.28f)), Plain("Bruk", new Color(0.45f, 0.43f, 0.4f)),
                    Plain("Droga tłuczniowa", new Color(0.35f, 0.35f, 0.35f)), Plain("Asfalt", new Color(0.18f, 0.18f, 0.2f)) },
                new[] { Lamp(models, 0, 2.2f), Lamp(models, 1, 2.8f), Lamp(models, 2, 3.6f), Lamp(models, 3, 5f) });
            // This is the only save controller on the city object, which is why the GetComponent
            // call further down finds it.
            city.AddComponent<CitySaveController>().Configure(placement);
            var lamplighters = city.AddComponent<Lamplighters>();

            GameObject dayNightObject = Inactive("Dzień i noc");
            var dayNight = dayNightObject.AddComponent<DayNightCycle>();
            dayNight.Configure(Plain("Niebo", new Color(0.55f, 0.7f, 0.9f)));
            // Lamplighters was added earlier with the city, but it is configured only here because
            // it needs the day and night cycle created just above.
            lamplighters.Configure(placement, dayNight, Lamplighter(models));

            GameObject interfaceObject = Inactive("Interfejs miasta");
            AddDocument(interfaceObject, "UI/City");
            interfaceObject.AddComponent<ConstructionHUD>().Configure(placement);
            var flow = interfaceObject.AddComponent<UIFlowController>();
            flow.Configure(cityCamera, placement);
            // GetComponent returns the save controller added to the city object above, not a new
            // one.
            flow.ConfigureSaves(city.GetComponent<CitySaveController>());

            // Objects that look others up in Awake come after them: the placement finds the grass
            // field, the day and night cycle finds the simulation.
            foreach (GameObject part in new[] { sunObject, ground, cameraObject, city, dayNightObject, interfaceObject })
                part.SetActive(true);
        }

        private static GameObject Inactive(string name)
        {
            // A new GameObject starts active, so it is switched off at once, before any component
            // is added; AddComponent then defers Awake until activation.
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            return gameObject;
        }

        private static void AddDocument(GameObject owner, string view)
        {
            // The field is static, so it outlives scene loads. The menu and every later city share
            // one instance, which is recreated only if it was destroyed, since Unity's == treats a
            // destroyed object as null.
            if (panelSettings == null) panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            var document = owner.AddComponent<UIDocument>();
            // Resources.Load takes a path inside a Resources folder without the file extension,
            // and gives null when no such asset exists.
            document.visualTreeAsset = Resources.Load<VisualTreeAsset>(view);
            document.panelSettings = panelSettings;
        }

        private static Material Plain(string name, Color color)
        {
            // Each call makes a new material, even for a repeated name. Two lamps therefore each
            // get their own pole and light materials, while the lamplighter's coat is built once
            // and shared.
            return new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name, color = color };
        }

        /// <summary>A cube part of a placeholder model, without a collider.</summary>
        private static Transform Part(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // A cube primitive comes with a BoxCollider. DestroyImmediate removes it now, whereas
            // Destroy would leave it until the end of the frame.
            Object.DestroyImmediate(part.GetComponent<Collider>());
            part.name = name;
            // With worldPositionStays false, the local position and scale set next are measured in
            // the parent's space.
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = material;
            return part.transform;
        }

        /// <summary>A street lamp of one era: a pole and a lantern, taller in later eras.</summary>
        private static GameObject Lamp(Transform models, int era, float height)
        {
            var lamp = new GameObject("Latarnia epoki " + era);
            lamp.transform.SetParent(models, false);
            // A unit cube is centred on its position, so centring the pole at half its height puts
            // its base at the lamp's origin. With height 2.2 the pole spans y 0 to 2.2, and the
            // lantern sits at the top, 0.1 forward.
            Part(lamp.transform, "Słup", new Vector3(0f, height / 2f, 0f), new Vector3(0.15f, height, 0.15f), Plain("Słup", new Color(0.2f, 0.18f, 0.16f)));
            Part(lamp.transform, "Lampa", new Vector3(0f, height, 0.1f), new Vector3(0.4f, 0.4f, 0.4f), Plain("Światło", new Color(1f, 0.85f, 0.5f)));
            return lamp;
        }

        /// <summary>A lamplighter with the legs and arms that Lamplighters swings.</summary>
        private static GameObject Lamplighter(Transform models)
        {
            var lighter = new GameObject("Latarnik");
            lighter.transform.SetParent(models, false);
            // One coat material is shared by the torso and all four limbs.
            Material coat = Plain("Płaszcz latarnika", new Color(0.25f, 0.22f, 0.35f));
            Part(lighter.transform, "Tułów", new Vector3(0f, 1.1f, 0f), new Vector3(0.5f, 0.7f, 0.3f), coat);
            Part(lighter.transform, "Głowa", new Vector3(0f, 1.65f, 0f), new Vector3(0.3f, 0.3f, 0.3f), Plain("Twarz", new Color(0.75f, 0.55f, 0.4f)));
            // Each leg is centred at 0.38 with height 0.75, so it reaches from about 0 to 0.755.
            // The torso spans 0.75 to 1.45 and the head 1.5 to 1.8.
            Part(lighter.transform, "LegL", new Vector3(-0.13f, 0.38f, 0f), new Vector3(0.18f, 0.75f, 0.2f), coat);
            Part(lighter.transform, "LegR", new Vector3(0.13f, 0.38f, 0f), new Vector3(0.18f, 0.75f, 0.2f), coat);
            // Each arm is centred at torso height with x of ±0.33, which is the torso's half-width
            // of 0.25 plus the arm's half-width of 0.07, plus 0.01, so the arms just clear the
            // body.
            Part(lighter.transform, "ArmL", new Vector3(-0.33f, 1.1f, 0f), new Vector3(0.14f, 0.6f, 0.16f), coat);
            Part(lighter.transform, "ArmR", new Vector3(0.33f, 1.1f, 0f), new Vector3(0.14f, 0.6f, 0.16f), coat);
            return lighter;
        }
    }
}
