// The bare scene for the standalone third-person controller (-third-person): ground, a sun, a
// camera and one character driven by CourtyardThirdPerson.
using UnityEngine;
using ZenteTro;
using static Yard.SceneKit;

namespace Yard
{
    public static class ThirdPersonScene
    {
        /// <summary>
        /// The character starts 0.1 above the top of the ground: the slab is centred at y -0.5 with
        /// a height of 1, so its top face is at y 0.
        /// </summary>
        public static readonly Vector3 Spawn = new Vector3(0f, 0.1f, 0f);

        public static void Build()
        {
            var cameraObject = Root("Main Camera", new Vector3(0f, 3f, -5f));
            // Unity's Camera.main finds a camera by the MainCamera tag, so other code can reach
            // this camera through that lookup.
            cameraObject.tag = "MainCamera";
            var camera = cameraObject.AddComponent<Camera>();
            camera.fieldOfView = 60f;
            cameraObject.AddComponent<AudioListener>();

            var sunObject = Root("Sun", new Vector3(0f, 20f, 0f));
            sunObject.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            RenderSettings.sun = AddLight(sunObject, LightType.Directional, Color.white, 1.3f);

            var ground = Root("Ground", Vector3.zero);
            Box(ground, "Ground slab", new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 80f), Surface("Courtyard_Asphalt", new Color(0.3f, 0.3f, 0.3f), 1f, 1f));

            var character = Root("Third-person character", Spawn);
            var controller = character.AddComponent<CharacterController>();
            // With a height of 1.8 and a centre at 0.9, the capsule runs from the root up to 1.8,
            // so the feet sit at the root's position.
            controller.height = 1.8f; controller.radius = 0.3f; controller.center = new Vector3(0f, 0.9f, 0f);
            controller.stepOffset = 0.3f; controller.skinWidth = 0.02f;
            var animator = PlayerRig.Humanoid(character);
            var mover = character.AddComponent<CourtyardThirdPerson>();
            mover.followCamera = camera;
            mover.animator = animator;
            // This is the same Spawn value the root was placed at above.
            mover.spawnPoint = Spawn;

            Activate(cameraObject, sunObject, ground, character);
        }
    }
}
