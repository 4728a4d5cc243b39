// Stand-in for the Elephant Truck add-on, written for this project: on each mission level it puts an Elephant rig
// (a cab and a flat deck behind it) into the level.
using BepInEx;
using UnityEngine;

namespace LorviniaElephant
{
    [BepInPlugin("lorvinia.elephanttruck", "Elephant Truck", "1.0.0")]
    public sealed class ElephantTruckPlugin : BaseUnityPlugin
    {
        /// <summary>Where the rig is placed in a level.</summary>
        public static Vector3 Position = new(20f, 0f, 0f);
        private LevelGenerator level;

        private void Update()
        {
            LevelGenerator current = LevelGenerator.Instance;
            if (!current || !current.Generated || current == level || !SemiFunc.RunIsLevel()) return;
            level = current;
            GameObject rig = new("Elephant Rig");
            rig.transform.position = Position;
            // Rig-local: the deck's top is at y 2.06, from z -8.5 up to the cab at z 0.5.
            Box("Deck", rig.transform, new Vector3(0f, 1.86f, -4f), new Vector3(2.6f, .4f, 9f));
            Box("Cab", rig.transform, new Vector3(0f, 1.6f, 2f), new Vector3(2.4f, 3.2f, 2.5f));
            rig.AddComponent<ElephantRig>();
            Logger.LogInfo("Elephant rig placed at " + Position + ".");
        }

        private static void Box(string name, Transform parent, Vector3 position, Vector3 size)
        {
            GameObject part = new(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.AddComponent<BoxCollider>().size = size;
        }
    }

    /// <summary>The truck that the Elephant Cart follows.</summary>
    public sealed class ElephantRig : MonoBehaviour { }
}
