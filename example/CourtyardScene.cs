// The courtyard scene, built in code with the game's components and wired as the Unity scene and
// prefabs would have them: camera, sky and weather, ground surfaces, houses, trees, street lights,
// benches, playground rides, the Volga, props, the dog on its navigation mesh, a canopy, the
// session with its lobby and world sync, and the player prefab and offline player.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using ZenteTro;
using ZenteTro.Multiplayer;
using static Yard.SceneKit;

namespace Yard
{
    /// <summary>
    /// Builds the whole courtyard in one Build call, creating each top-level object through a local
    /// Add that records it so that all of them are activated together at the end. Objects that
    /// later parts depend on are built first and passed along: the camera, sun and street lights go
    /// into the environment, and the environment is then handed to the exposure, reflections,
    /// canopy, offline player and world sync. The bench, ride and vehicle builders append every
    /// seat they make to one shared bench list. Items, rides and the Volga lights are gathered in
    /// the same way, so the world sync ends up referencing everything that can be sat on, picked up
    /// or switched. The player prefab and the offline scene player are built but are kept out of
    /// the activation list.
    /// </summary>
    public static class CourtyardScene
    {
        /// <summary>Where players appear (slot 0); the tile sidewalk, facing the courtyard (+Z).</summary>
        public static readonly Vector3 SpawnOrigin = new Vector3(-3f, 0f, -7f);
        /// <summary>The session's voice backend (the start's `-legacy-voice` flag picks Legacy).</summary>
        public static CourtyardVoiceBackend VoiceBackend = CourtyardVoiceBackend.MetaVoiceChat;
        /// <summary>The walkable rectangle of the dog's navigation mesh (x, z min/max) at height 0.</summary>
        public static readonly Rect DogArea = Rect.MinMaxRect(-28f, -9.5f, 28f, 28f);

        /// <summary>The ground patches: name, material name, centre and size of the top-at-0 slab, water response.</summary>
        static readonly (string name, string material, Color color, Vector2 min, Vector2 max, float wet, float puddle)[] Ground =
        {
            ("Asphalt road", "Courtyard_Asphalt", new Color(0.22f, 0.22f, 0.23f), new Vector2(-30f, -30f), new Vector2(30f, -10f), 1f, 1f),
            ("Tile sidewalk", "Courtyard_PavingTile", new Color(0.55f, 0.53f, 0.5f), new Vector2(-30f, -10f), new Vector2(30f, -4f), 0.85f, 0.6f),
            ("Grass lawn", "Courtyard_Grass", new Color(0.25f, 0.42f, 0.18f), new Vector2(-30f, -4f), new Vector2(2f, 30f), 0.6f, 0f),
            ("Playground soil", "Courtyard_Soil", new Color(0.42f, 0.33f, 0.22f), new Vector2(2f, -4f), new Vector2(30f, 30f), 0.7f, 0.4f),
        };

        /// <summary>
        /// Every reference is assigned between creating a component and the final Activate, so the
        /// components receive their fields before they are activated by this call.
        /// </summary>
        public static void Build()
        {
            // roots holds only the top-level objects passed through Add. Children built under them
            // are not listed, and Activate receives just this list.
            var roots = new List<GameObject>();
            GameObject Add(GameObject go) { roots.Add(go); return go; }

            // Camera first: the environment and the session look it up when they wake.
            var cameraObject = Add(Root("Main Camera", new Vector3(0f, 7f, -24f)));
            // Camera.main looks for this tag, so components that find the camera that way get this
            // one.
            cameraObject.tag = "MainCamera";
            // Aims from (0, 7, -24) toward (0, 1, 4). The direction (0, -6, 28) tilts the view
            // about 12 degrees down, over the courtyard.
            cameraObject.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 1f, 4f) - cameraObject.transform.position);
            var camera = cameraObject.AddComponent<Camera>();
            camera.fieldOfView = 60f; camera.nearClipPlane = 0.1f; camera.farClipPlane = 500f;
            cameraObject.AddComponent<AudioListener>();
            cameraObject.AddComponent<ThirdPersonCameraFollow>();

            // Sun and street lights.
            var sunObject = Add(Root("Sun", new Vector3(0f, 30f, 0f)));
            // A pitch of 50 degrees angles the sunlight down steeply. For a directional light only
            // the rotation matters, so the height of 30 just places the object.
            sunObject.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            var sun = AddLight(sunObject, LightType.Directional, new Color(1f, 0.96f, 0.87f), 1.65f);
            // RenderSettings.sun marks this light as the scene's sun for the renderer and sky.
            RenderSettings.sun = sun;
            var lampsRoot = Add(Root("03 Street lights", Vector3.zero));
            var pole = Mat("Lamp_Post_Metal", new Color(0.3f, 0.32f, 0.33f));
            var streetLights = new List<Light>();
            // Four lamps stand along z = -10.6, just on the road side of the road and sidewalk
            // edge at z = -10.
            foreach (float x in new[] { -21f, -7f, 9f, 24f })
            {
                var lamp = Child(lampsRoot, "Street lamp", new Vector3(x, 0f, -10.6f));
                // The post is centred at half its 5.2 height, so its base stands on the ground at
                // 0.
                Box(lamp, "Lamp post", new Vector3(0f, 2.6f, 0f), new Vector3(0.16f, 5.2f, 0.16f), pole);
                // The bulb sits near the top of the post and is pushed 0.4 toward +Z, out over the
                // sidewalk.
                var bulb = Child(lamp, "Lamp light", new Vector3(0f, 5.1f, 0.4f));
                // Each lamp's light is kept so that the environment receives all four as one
                // array.
                streetLights.Add(AddLight(bulb, LightType.Point, new Color(1f, 0.78f, 0.5f), 60f, 18f));
            }

            // Environment: clock, weather, sky, exposure and reflections.
            var environmentObject = Add(Root("Environment", Vector3.zero));
            // Every field below is filled in before Activate runs.
            var environment = environmentObject.AddComponent<CourtyardEnvironment>();
            environment.sun = sun;
            environment.viewCamera = camera;
            // The sky material is loaded from Resources. Resources.Load returns null when nothing
            // is at that path, and that null would be assigned as it is.
            environment.skyTemplate = Resources.Load<Material>("Environment/CourtyardSky");
            environment.streetLights = streetLights.ToArray();
            // The scene starts in clear weather with timeOfDay at 14.
            environment.weather = CourtyardEnvironment.Weather.Clear;
            environment.timeOfDay = 14f;
            var volumeObject = Child(environmentObject, "Post-processing volume", Vector3.zero);
            var volume = volumeObject.AddComponent<Volume>();
            // A global volume applies everywhere, with no collider bounds.
            volume.isGlobal = true;
            // The profile is created in memory rather than loaded. Only a ColorAdjustments
            // override is added, with its parameters marked as overridden by the true argument.
            // CourtyardExposure on the same object is given the environment.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "Courtyard post-processing";
            profile.Add<ColorAdjustments>(true);
            volume.sharedProfile = profile;
            volumeObject.AddComponent<CourtyardExposure>().environment = environment;
            // The probe sits at (0, 3, 4), roughly over the middle of the courtyard. Its own
            // settings stay at component defaults, and CourtyardReflections receives the
            // environment.
            var probeObject = Child(environmentObject, "Courtyard reflection probe", new Vector3(0f, 3f, 4f));
            probeObject.AddComponent<ReflectionProbe>();
            probeObject.AddComponent<CourtyardReflections>().environment = environment;

            // Ground: the footstep and rain code tell surfaces by the renderer material's name.
            var groundRoot = Add(Root("01 Ground", Vector3.zero));
            // Each Ground entry becomes one slab. The four slabs meet along z = -10 and z = -4,
            // and the lawn and soil meet along x = 2.
            foreach (var (name, material, color, min, max, wet, puddle) in Ground)
            {
                // For the asphalt, min (-30, -30) and max (30, -10) give a size of (60, 20) and a
                // centre of (0, -20).
                Vector2 size = max - min, center = (min + max) * 0.5f;
                // A slab one unit thick centred at y = -0.5 has its top face at 0, so all the
                // patches form one flat floor.
                var slab = Box(groundRoot, name, new Vector3(center.x, -0.5f, center.y), new Vector3(size.x, 1f, size.y),
                    Surface(material, color, wet, puddle));
                // The physics material takes the visual material's name without its prefix, so
                // "Courtyard_Asphalt" becomes "Asphalt".
                SetPhysicsMaterial(slab, material.Replace("Courtyard_", ""));
            }

            // Panel houses around the courtyard.
            var housesRoot = Add(Root("02 Panel houses", Vector3.zero));
            var panel = Mat("Panel_House_Concrete", new Color(0.72f, 0.7f, 0.66f));
            // The houses stand just outside the 60 by 60 ground, each 16 high with its base at 0.
            // The north house spans z 31 to 41, and the west and east houses span x -41 to -31 and
            // 31 to 41. This leaves the road side open.
            Box(housesRoot, "Panel house north", new Vector3(0f, 8f, 36f), new Vector3(64f, 16f, 10f), panel);
            Box(housesRoot, "Panel house west", new Vector3(-36f, 8f, 6f), new Vector3(10f, 16f, 50f), panel);
            Box(housesRoot, "Panel house east", new Vector3(36f, 8f, 6f), new Vector3(10f, 16f, 50f), panel);

            // Trees and lawns: foliage materials carry the wind properties the weather drives.
            var trees = Add(Root("04 Trees and lawns", Vector3.zero));
            // Bark and foliage are single materials shared by all four trees, so a change to
            // either affects every tree at once.
            var bark = Mat("Birch_Bark", new Color(0.85f, 0.85f, 0.8f));
            var leaves = Mat("Birch_Foliage", new Color(0.3f, 0.5f, 0.2f));
            // Both values are set through the shader's generated property names, so these strings
            // have to match the shader exactly.
            leaves.SetFloat("Vector1_b0ddedae341d4c7ba1d429299f3078ea", 0.75f);
            leaves.SetVector("Vector2_979cf947040448c7a86ad67abd167c19", new Vector4(0.75f, 0f, 0f, 0f));
            foreach (var spot in new[] { new Vector3(-20f, 0f, 10f), new Vector3(-12f, 0f, 21f), new Vector3(-25f, 0f, 24f), new Vector3(24f, 0f, 24f) })
            {
                var tree = Child(trees, "Birch", spot);
                Box(tree, "Trunk", new Vector3(0f, 1.6f, 0f), new Vector3(0.35f, 3.2f, 0.35f), bark);
                // The crown has no collider, so players and props pass through the foliage while
                // the 3.2-high trunk still blocks them.
                Box(tree, "Crown", new Vector3(0f, 4.6f, 0f), new Vector3(3f, 3f, 3f), leaves, collider: false);
            }

            // Benches and playground (rides have their own benches, on the moving seats).
            var wood = Mat("Bench_Wood", new Color(0.55f, 0.36f, 0.2f));
            // One metal material serves the three rides and the canopy.
            var metal = Mat("Playground_Metal", new Color(0.2f, 0.45f, 0.6f));
            // benches collects every seat in the scene: this park bench, each ride's seats through
            // RideBench, and both Volga seats. The whole list goes to the world sync.
            var benches = new List<CourtyardBench>();
            // The root sits at a height of 0.5 because PlainBench places the top of the boards at
            // the root and the legs reach 0.5 below it.
            var bench = Add(Root("Bench", new Vector3(-8f, 0.5f, -2.6f), 90f));
            benches.Add(PlainBench(bench, wood));

            // rides lists the three ride components in build order: swing, seesaw, slide.
            var rides = new List<CourtyardPlaygroundRide>();
            var swing = Add(Root("Swing", new Vector3(8f, 0f, 4f)));
            rides.Add(Swing(swing, metal, wood, benches));
            var seesaw = Add(Root("Seesaw", new Vector3(13f, 0f, 4f)));
            rides.Add(Seesaw(seesaw, metal, wood, benches));
            var slide = Add(Root("Slide", new Vector3(18f, 0f, 6f)));
            rides.Add(Slide(slide, metal, benches));

            // The Volga on the road, with its switchable cabin and dashboard lights and two seats.
            var volga = Add(Root("Volga", new Vector3(-10f, 0f, -16f)));
            // Volga returns its CourtyardVehicleLights, which becomes the world sync's only
            // vehicle lights entry.
            var lights = Volga(volga, benches);

            // Props the player can pick up, push and throw; the ball lies straight ahead of spawn slot 0.
            var propsRoot = Add(Root("05 Props", Vector3.zero));
            // The ball's centre height equals its radius of 0.12, so it rests on the ground. Its
            // position of (-3, -3.5) is 3.5 along +Z from SpawnOrigin (-3, -7).
            var items = new List<CourtyardPickupItem>
            {
                Prop(propsRoot, "Мяч", new Vector3(-3f, 0.12f, -3.5f), new Vector3(0.24f, 0.24f, 0.24f), 0.4f, 0.12f, Mat("Ball_Rubber", new Color(0.8f, 0.2f, 0.15f)), sphere: true),
                Prop(propsRoot, "Бутылка", new Vector3(5f, 0.15f, -7.5f), new Vector3(0.08f, 0.3f, 0.08f), 0.5f, 0.08f, Mat("Bottle_Glass", new Color(0.2f, 0.5f, 0.3f))),
                Prop(propsRoot, "Кирпич", new Vector3(4.5f, 0.04f, -8.5f), new Vector3(0.25f, 0.07f, 0.12f), 2.5f, 0.12f, Mat("Brick_Red", new Color(0.6f, 0.25f, 0.18f))),
                Prop(propsRoot, "Ведро", new Vector3(7f, 0.15f, 1f), new Vector3(0.3f, 0.3f, 0.3f), 1f, 0.18f, Mat("Bucket_Zinc", new Color(0.6f, 0.62f, 0.64f))),
            };

            // The dog's walkable area, then the dog.
            var navigation = Add(Root("Dog navigation", Vector3.zero));
            // The navigation data comes from DogNavMesh, which sizes it from DogArea.
            navigation.AddComponent<CourtyardDogNavigation>().data = DogNavMesh();
            // The dog starts at (10, 0, 16), which is also its first patrol point.
            var dogObject = Add(Root("Dog", new Vector3(10f, 0f, 16f), 200f));
            Dog(dogObject);

            // A canopy over the sidewalk that drums in the rain.
            var canopy = Add(Root("Canopy", new Vector3(-14f, 0f, -8.5f)));
            // The canopy at z = -8.5 lies inside the sidewalk band from -10 to -4. It receives the
            // environment for its rain audio.
            Canopy(canopy, metal, environment);

            // The player prefab, kept under an inactive holder so it does not run, and the offline
            // scene player (same rig without the network parts), woken by "Играть одному".
            var poses = new[]
            {
                Anim("Animations/Bench_Relaxed"), Anim("Animations/Bench_CrossedLegs"), Anim("Animations/Bench_HandsBehindHead"),
                Anim("Animations/Bench_HandsOnKnees"), Anim("Animations/Bench_SunflowerSeeds"),
            };
            // The order of poses matters: PlayerRig.Build reads entries 0 to 4 in turn as relaxed,
            // crossed legs, hands behind head, hands on knees and sunflower seeds.
            var swingPose = Anim("Animations/Swing_Seated");
            // The holder is not passed to Add, so it is not among the objects Activate receives.
            // It also sits 100 below the ground.
            var prefabs = Root("Prefabs (not in the scene)", new Vector3(0f, -100f, 0f));
            var prefab = Child(prefabs, "Player", Vector3.zero);
            // The prefab is built networked with a null environment, so its cheat menu and
            // footsteps get no environment. The scene player below gets the real one.
            PlayerRig.Build(prefab, true, null, poses, swingPose);
            // The scene player stands 0.12 above SpawnOrigin. Like the prefab holder, it is left
            // out of roots.
            var scenePlayer = Root("Scene Player", SpawnOrigin + Vector3.up * 0.12f);
            PlayerRig.Build(scenePlayer, false, environment, poses, swingPose);

            // The session, its lobby and the world sync.
            var sessionObject = Add(Root("Courtyard Session", Vector3.zero));
            var session = sessionObject.AddComponent<CourtyardSession>();
            session.playerPrefab = prefab;
            session.voiceBackend = VoiceBackend;
            session.scenePlayer = scenePlayer;
            session.spawnOrigin = SpawnOrigin;
            // An identity rotation faces +Z, toward the courtyard.
            session.spawnRotation = Quaternion.identity;
            sessionObject.AddComponent<CourtyardLobbyUI>();
            var sync = sessionObject.AddComponent<CourtyardWorldSync>();
            // The sync receives array copies of the item, bench and ride lists, so anything added
            // to those lists later would not reach it.
            sync.items = items.ToArray();
            sync.benches = benches.ToArray();
            sync.rides = rides.ToArray();
            sync.environment = environment;
            sync.vehicleLights = new[] { lights };

            // Activation comes last, after every reference above has been assigned.
            Activate(roots.ToArray());
        }

        /// <summary>
        /// Objects without a Collider are left as they are. Otherwise the collider's sharedMaterial
        /// is replaced with a new PhysicsMaterial that carries only the given name.
        /// </summary>
        static void SetPhysicsMaterial(GameObject go, string name)
        {
            var collider = go.GetComponent<Collider>();
            if (collider != null) collider.sharedMaterial = new PhysicsMaterial(name);
        }

        /// <summary>A one-seat bench on a ride's moving seat: no spacing, so seat 0 is the seat itself.</summary>
        static CourtyardBench RideBench(GameObject seat, CourtyardPlaygroundRide ride, List<CourtyardBench> benches)
        {
            var bench = seat.AddComponent<CourtyardBench>();
            // On the swing, the plank's top face is at the seat's origin, so a seat centre of 0.02
            // sits just above it.
            bench.seatCenter = new Vector3(0f, 0.02f, 0f);
            bench.spacing = 0f;
            bench.seatCount = 1;
            bench.ride = ride;
            // Registering here is what puts every ride seat into the shared list that reaches the
            // world sync.
            benches.Add(bench);
            return bench;
        }

        /// <summary>A three-seat park bench; its Forward (local +X) faces the sidewalk.</summary>
        static CourtyardBench PlainBench(GameObject root, Material wood)
        {
            // The boards are centred 0.03 below the root, so their top face lies at the root's
            // height.
            Box(root, "Seat boards", new Vector3(0f, -0.03f, 0f), new Vector3(0.45f, 0.06f, 1.9f), wood);
            // The backrest sits at local -X, behind the sitter and opposite Forward.
            Box(root, "Backrest", new Vector3(-0.26f, 0.3f, 0f), new Vector3(0.06f, 0.5f, 1.9f), wood);
            // The legs run from -0.06 down to -0.5, which reaches the ground under a root placed
            // 0.5 high.
            Box(root, "Leg left", new Vector3(0f, -0.28f, -0.8f), new Vector3(0.4f, 0.44f, 0.08f), wood);
            Box(root, "Leg right", new Vector3(0f, -0.28f, 0.8f), new Vector3(0.4f, 0.44f, 0.08f), wood);
            var bench = root.AddComponent<CourtyardBench>();
            // The three seats lie along the 1.9-long boards. seatCenter and spacing keep the
            // component's defaults.
            bench.seatCount = 3;
            return bench;
        }

        static CourtyardPlaygroundRide Swing(GameObject root, Material metal, Material wood, List<CourtyardBench> benches)
        {
            // The two posts are 2.3 tall at x = ±1.3, and the bar at 2.25 spans the gap between
            // them.
            Box(root, "Swing post left", new Vector3(-1.3f, 1.15f, 0f), new Vector3(0.1f, 2.3f, 0.1f), metal);
            Box(root, "Swing post right", new Vector3(1.3f, 1.15f, 0f), new Vector3(0.1f, 2.3f, 0.1f), metal);
            Box(root, "Swing bar", new Vector3(0f, 2.25f, 0f), new Vector3(2.7f, 0.08f, 0.08f), metal);
            // The pivot at 2.2 is the moving part, and the ropes and seat are its children.
            // Turning it about its local X swings all of them along Z.
            var pivot = Child(root, "Swing pivot", new Vector3(0f, 2.2f, 0f));
            // Each rope is centred 0.85 below the pivot and is 1.7 long, so it runs from the pivot
            // down to the seat. The ropes have no colliders.
            Box(pivot, "Rope left", new Vector3(-0.25f, -0.85f, 0f), new Vector3(0.02f, 1.7f, 0.02f), metal, collider: false);
            Box(pivot, "Rope right", new Vector3(0.25f, -0.85f, 0f), new Vector3(0.02f, 1.7f, 0.02f), metal, collider: false);
            // The seat faces +Z: its local +X (the bench's Forward) points along the swing's path.
            var seat = Child(pivot, "Swing seat", new Vector3(0f, -1.7f, 0f), new Vector3(0f, -90f, 0f));
            Box(seat, "Seat plank", new Vector3(0f, -0.02f, 0f), new Vector3(0.25f, 0.04f, 0.55f), wood, collider: false);
            // The boarding point is a child of the root, not the pivot, so it stays 0.6 behind the
            // seat's rest spot while the seat moves.
            var boarding = Child(root, "Swing boarding point", new Vector3(0f, 0.5f, -0.6f));
            var ride = root.AddComponent<CourtyardPlaygroundRide>();
            ride.kind = CourtyardPlaygroundRide.Kind.Swing;
            ride.movingPart = pivot.transform;
            ride.seat = seat.transform;
            ride.boardingPoint = boarding.transform;
            ride.cameraOrbitRoot = root.transform;
            ride.localAxis = Vector3.right;
            // 1.7 is the same distance as from the pivot down to the seat above.
            ride.pendulumLength = 1.7f;
            RideBench(seat, ride, benches);
            return ride;
        }

        static CourtyardPlaygroundRide Seesaw(GameObject root, Material metal, Material wood, List<CourtyardBench> benches)
        {
            Box(root, "Seesaw stand", new Vector3(0f, 0.2f, 0f), new Vector3(0.3f, 0.4f, 0.3f), metal);
            // The beam pivots at 0.45, just above the top of the 0.4-high stand.
            var beam = Child(root, "Seesaw beam", new Vector3(0f, 0.45f, 0f));
            Box(beam, "Beam plank", Vector3.zero, new Vector3(0.25f, 0.06f, 3.2f), wood, collider: false);
            // Riders face the middle from both ends.
            var front = Child(beam, "Seesaw seat front", new Vector3(0f, 0.05f, 1.4f), new Vector3(0f, 90f, 0f));
            // Both seats lie 0.2 inside the ends of the 3.2-long plank.
            var back = Child(beam, "Seesaw seat back", new Vector3(0f, 0.05f, -1.4f), new Vector3(0f, -90f, 0f));
            var ride = root.AddComponent<CourtyardPlaygroundRide>();
            ride.kind = CourtyardPlaygroundRide.Kind.Seesaw;
            ride.movingPart = beam.transform;
            // Only the front seat is set as ride.seat, but both ends get a RideBench below, so
            // both benches refer to this one ride. This ride sets no boarding point and no orbit
            // root.
            ride.seat = front.transform;
            ride.localAxis = Vector3.right;
            // The beam tips at most 14 degrees about its local X.
            ride.maximumAngle = 14f;
            RideBench(front, ride, benches);
            RideBench(back, ride, benches);
            return ride;
        }

        static CourtyardPlaygroundRide Slide(GameObject root, Material metal, List<CourtyardBench> benches)
        {
            Box(root, "Slide ladder", new Vector3(0f, 1f, 2.9f), new Vector3(0.6f, 2f, 0.15f), metal);
            Box(root, "Slide platform", new Vector3(0f, 1.9f, 2.4f), new Vector3(0.7f, 0.08f, 0.7f), metal);
            // The chute is only drawn; the seat carries the rider down it.
            var chute = Child(root, "Slide chute", new Vector3(0f, 1.2f, 0.1f), new Vector3(-20f, 0f, 0f));
            // The chute gets only a visual, with no collider.
            AddBoxVisual(chute, new Vector3(0.6f, 0.05f, 4.4f), Vector3.zero, metal);
            // The seat is a direct child of the ride (its start is read in the ride's space) and faces -Z.
            var seat = Child(root, "Slide seat", new Vector3(0f, 2.0f, 2.0f), new Vector3(0f, 90f, 0f));
            // The end point at z = -1.8 lies just inside the low end of the chute.
            var end = Child(root, "Slide end", new Vector3(0f, 0.5f, -1.8f));
            // The boarding point at z = 3.4 is behind the ladder at z = 2.9.
            var boarding = Child(root, "Slide boarding point", new Vector3(0f, 0.5f, 3.4f));
            var ride = root.AddComponent<CourtyardPlaygroundRide>();
            ride.kind = CourtyardPlaygroundRide.Kind.Slide;
            ride.movingPart = chute.transform;
            ride.seat = seat.transform;
            ride.slideEnd = end.transform;
            ride.boardingPoint = boarding.transform;
            RideBench(seat, ride, benches);
            return ride;
        }

        /// <summary>
        /// The Volga: a body renderer whose materials include Volga_10 (ceiling lamp), Volga_24
        /// (dials) and Volga_19 (needles), the baked control targets in the renderer's space, a
        /// cabin light, and driver and passenger seats, each a one-seat bench.
        /// </summary>
        static CourtyardVehicleLights Volga(GameObject root, List<CourtyardBench> benches)
        {
            var body = Child(root, "Volga body", Vector3.zero);
            // One renderer carries five materials in this order: paint, Volga_10, Volga_24,
            // Volga_19, glass.
            var renderer = AddBoxVisual(body, new Vector3(1.8f, 1.45f, 4.8f), new Vector3(0f, 0.75f, 0f),
                Mat("Volga_Paint", new Color(0.85f, 0.82f, 0.7f)), Mat("Volga_10", new Color(0.9f, 0.9f, 0.85f)),
                Mat("Volga_24", new Color(0.1f, 0.1f, 0.1f)), Mat("Volga_19", new Color(0.8f, 0.4f, 0.1f)),
                Mat("Volga_Glass", new Color(0.3f, 0.35f, 0.4f, 0.4f)));
            // The collider matches the visual box: 1.8 wide, 4.8 long, and from y 0.025 to 1.475.
            var collider = body.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0.75f, 0f);
            collider.size = new Vector3(1.8f, 1.45f, 4.8f);
            var lamp = Child(root, "Volga cabin light", new Vector3(0f, 1.35f, 0.1f));
            var cabin = AddLight(lamp, LightType.Point, new Color(1f, 0.8f, 0.55f), 1.2f, 2.5f);
            // The cabin light starts switched off and is handed to the lights component as
            // ceilingLight.
            cabin.enabled = false;
            var lights = root.AddComponent<CourtyardVehicleLights>();
            lights.carRenderer = renderer;
            lights.ceilingLight = cabin;
            // The ceiling target is centred at 1.38, just above the lamp at 1.35 and under the
            // roof at 1.475. The instrument target sits at x -0.4 and z 0.85, on the driver's side
            // and ahead of the seats at z 0.1.
            lights.ceilingTarget = new Bounds(new Vector3(0f, 1.38f, 0.1f), new Vector3(0.4f, 0.1f, 0.4f));
            lights.instrumentTarget = new Bounds(new Vector3(-0.4f, 1.0f, 0.85f), new Vector3(0.9f, 0.3f, 0.15f));
            var pose = Anim("Animations/Volga_Seated");
            // A side of -1 puts the driver at x -0.4, and +1 puts the passenger at x 0.4.
            foreach (var (name, side, seatName) in new[] { ("Volga driver seat", -1f, "Водитель"), ("Volga passenger seat", 1f, "Пассажир") })
            {
                // Seats face the car's forward (+Z), so their local +X points there.
                var seatObject = Child(root, name, new Vector3(0.4f * side, 0.45f, 0.1f), new Vector3(0f, -90f, 0f));
                var seat = seatObject.AddComponent<CourtyardVehicleSeat>();
                seat.carRoot = root.transform;
                seat.seatName = seatName;
                // Boarding at ±1.45 lies outside the body's half-width of 0.9. The exit at ±1.6 is
                // at ground height, and both are on the seat's own side.
                seat.boardingLocal = new Vector3(1.45f * side, 0.5f, 0.1f);
                seat.exitLocal = new Vector3(1.6f * side, 0f, 0.1f);
                seat.poseClip = pose;
                // Each car seat is also a one-seat bench linked through vehicleSeat, which is how
                // the two seats join the shared bench list.
                var bench = seatObject.AddComponent<CourtyardBench>();
                bench.seatCenter = Vector3.zero;
                bench.spacing = 0f;
                bench.seatCount = 1;
                bench.vehicleSeat = seat;
                benches.Add(bench);
            }
            return lights;
        }

        static CourtyardPickupItem Prop(GameObject parent, string displayName, Vector3 position, Vector3 size, float mass, float radius,
            Material material, bool sphere = false)
        {
            var go = Child(parent, displayName, position);
            AddBoxVisual(go, size, Vector3.zero, material);
            // The ball's sphere radius comes from size.x: 0.24 gives 0.12. Other props get a box
            // collider the size of their visual.
            if (sphere) go.AddComponent<SphereCollider>().radius = size.x * 0.5f;
            else go.AddComponent<BoxCollider>().size = size;
            var item = go.AddComponent<CourtyardPickupItem>();
            item.displayName = displayName;
            item.radius = radius;
            // The Rigidbody is fetched rather than added, so one must be on the object once
            // CourtyardPickupItem is attached. Otherwise body is null here.
            var body = go.GetComponent<Rigidbody>();
            body.mass = mass;
            // Light linear damping and stronger angular damping.
            body.linearDamping = 0.05f;
            body.angularDamping = 0.3f;
            body.useGravity = true;
            return item;
        }

        static NavMeshData DogNavMesh()
        {
            // With DogArea running from (-28, -9.5) to (28, 28), the centre is (0, 0, 9.25) and
            // the size is 56 by 37.5. The south edge at -9.5 stays short of the road edge at -10.
            return new NavMeshData(new Vector3(DogArea.center.x, 0f, DogArea.center.y), new Vector2(DogArea.width, DogArea.height)) { name = "Courtyard dog NavMesh" };
        }

        /// <summary>Dog bone, parent (null: the visual root), local position.</summary>
        static readonly (string bone, string parent, Vector3 position)[] DogSkeleton =
        {
            ("DEF-spine.004", null, new Vector3(0f, 0.48f, -0.25f)),
            ("DEF-spine.008", "DEF-spine.004", new Vector3(0f, 0.02f, 0.28f)),
            ("DEF-spine.010", "DEF-spine.008", new Vector3(0f, 0.08f, 0.2f)),
            ("DEF-spine.011", "DEF-spine.010", new Vector3(0f, 0.1f, 0.1f)),
            ("DEF-jaw", "DEF-spine.011", new Vector3(0f, -0.05f, 0.13f)),
            ("DEF-front_thigh.L", "DEF-spine.008", new Vector3(-0.1f, -0.06f, 0.04f)),
            ("DEF-front_shin.L", "DEF-front_thigh.L", new Vector3(0f, -0.2f, 0f)),
            ("DEF-front_foot.L", "DEF-front_shin.L", new Vector3(0f, -0.17f, 0f)),
            ("DEF-front_toe.L", "DEF-front_foot.L", new Vector3(0f, -0.04f, 0.04f)),
            ("DEF-front_thigh.R", "DEF-spine.008", new Vector3(0.1f, -0.06f, 0.04f)),
            ("DEF-front_shin.R", "DEF-front_thigh.R", new Vector3(0f, -0.2f, 0f)),
            ("DEF-front_foot.R", "DEF-front_shin.R", new Vector3(0f, -0.17f, 0f)),
            ("DEF-front_toe.R", "DEF-front_foot.R", new Vector3(0f, -0.04f, 0.04f)),
            ("DEF-thigh.L", "DEF-spine.004", new Vector3(-0.1f, -0.02f, -0.04f)),
            ("DEF-shin.L", "DEF-thigh.L", new Vector3(0f, -0.2f, 0.02f)),
            ("DEF-foot.L", "DEF-shin.L", new Vector3(0f, -0.18f, -0.02f)),
            ("DEF-toe.L", "DEF-foot.L", new Vector3(0f, -0.05f, 0.05f)),
            ("DEF-thigh.R", "DEF-spine.004", new Vector3(0.1f, -0.02f, -0.04f)),
            ("DEF-shin.R", "DEF-thigh.R", new Vector3(0f, -0.2f, 0.02f)),
            ("DEF-foot.R", "DEF-shin.R", new Vector3(0f, -0.18f, -0.02f)),
            ("DEF-toe.R", "DEF-foot.R", new Vector3(0f, -0.05f, 0.05f)),
        };

        static CourtyardDog Dog(GameObject root)
        {
            var visual = Child(root, "Dog visual", Vector3.zero);
            var animator = visual.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "Dog locomotion" };
            var bones = new Dictionary<string, GameObject>();
            foreach (var (bone, parent, position) in DogSkeleton)
                bones[bone] = Child(parent == null ? visual : bones[parent], bone, position);
            var fur = Mat("Dog_Fur", new Color(0.45f, 0.33f, 0.2f));
            // The body mesh hangs from the visual root, not from a bone, so it does not follow the
            // spine. The head mesh is placed under DEF-spine.011 and moves with it.
            AddBoxVisual(Child(visual, "Dog body mesh", new Vector3(0f, 0.45f, 0f)), new Vector3(0.28f, 0.3f, 0.75f), Vector3.zero, fur);
            AddBoxVisual(Child(bones["DEF-spine.011"], "Dog head mesh", new Vector3(0f, 0f, 0.08f)), new Vector3(0.16f, 0.16f, 0.24f), Vector3.zero, fur);

            var standing = root.AddComponent<CapsuleCollider>();
            standing.center = new Vector3(0f, 0.42f, 0f);
            standing.radius = 0.22f;
            standing.height = 0.95f;
            // Direction 2 lays the capsule along Z, so the height of 0.95 runs front to back along
            // the dog.
            standing.direction = 2;
            var agent = root.AddComponent<NavMeshAgent>();
            agent.radius = 0.3f;
            agent.height = 0.8f;
            agent.speed = 1.35f;

            var barkObject = Child(root, "Dog bark", new Vector3(0f, 0.55f, 0.35f));
            // The bark source has no clip and full volume, and the clips are kept in dog.barks.
            // The growl loops its clip but starts at volume 0.
            var bark = DogSource(barkObject, null, false, 1f);
            var growlObject = Child(root, "Dog growl", new Vector3(0f, 0.55f, 0.35f));
            var growl = DogSource(growlObject, Clip("Audio/Dog/Growl_Loop"), true, 0f);

            var ragdoll = root.AddComponent<CourtyardDogRagdoll>();
            ragdoll.whine = Clip("Audio/Dog/Whine");
            root.AddComponent<CourtyardDogRestPose>();
            var dog = root.AddComponent<CourtyardDog>();
            dog.visual = animator;
            dog.barkSource = bark;
            dog.growlSource = growl;
            dog.barks = new[] { Clip("Audio/Dog/Bark_01"), Clip("Audio/Dog/Bark_02"), Clip("Audio/Dog/Bark_03") };
            // All four patrol points lie inside DogArea.
            dog.patrolPoints = new[] { new Vector3(10f, 0f, 16f), new Vector3(-14f, 0f, 12f), new Vector3(20f, 0f, 22f), new Vector3(2f, 0f, 4f) };
            return dog;
        }

        static AudioSource DogSource(GameObject go, AudioClip clip, bool loop, float volume)
        {
            // Every dog sound is fully 3D and does not play on awake. It is attenuated between 2
            // and 30 units.
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = false;
            source.volume = volume;
            source.spatialBlend = 1f;
            source.minDistance = 2f;
            source.maxDistance = 30f;
            return source;
        }

        static void Canopy(GameObject root, Material metal, CourtyardEnvironment environment)
        {
            // The roof is 3 by 1.6 at a height of 2.6. Its two posts stand only at z = 0.7, along
            // one long edge.
            Box(root, "Canopy roof", new Vector3(0f, 2.6f, 0f), new Vector3(3f, 0.08f, 1.6f), metal);
            Box(root, "Canopy post left", new Vector3(-1.4f, 1.3f, 0.7f), new Vector3(0.08f, 2.6f, 0.08f), metal);
            Box(root, "Canopy post right", new Vector3(1.4f, 1.3f, 0.7f), new Vector3(0.08f, 2.6f, 0.08f), metal);
            // Inside the roof slab: the line-of-sight check starts within it, so the roof itself does not muffle.
            var drum = Child(root, "Canopy rain", new Vector3(0f, 2.6f, 0f));
            // The AudioSource gets no clip here. The metal rain clip is handed to
            // CourtyardCanopyRainAudio instead.
            drum.AddComponent<AudioSource>();
            var rain = drum.AddComponent<CourtyardCanopyRainAudio>();
            rain.environment = environment;
            rain.metalRain = Clip("Audio/Canopy/MetalRain_Loop");
        }
    }
}
