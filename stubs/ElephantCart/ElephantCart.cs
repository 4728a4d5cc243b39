// Stand-in for the Elephant Cart add-on, written for this project: on each mission level it puts a cart behind
// the Elephant rig.
using BepInEx;
using LorviniaElephant;
using UnityEngine;

namespace LorviniaElephantCart
{
    [BepInPlugin("lorvinia.elephantcart", "Elephant Cart", "1.0.0")]
    [BepInDependency("lorvinia.elephanttruck", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class ElephantCartPlugin : BaseUnityPlugin
    {
        /// <summary>Where the cart stands in the rig's own space.</summary>
        public static Vector3 Hitch = new(0f, 0f, -9f);

        private void Update()
        {
            ElephantRig rig = Object.FindFirstObjectByType<ElephantRig>();
            if (!rig || Object.FindFirstObjectByType<ElephantCart>()) return;
            GameObject cart = new("Elephant Cart");
            cart.transform.position = rig.transform.TransformPoint(Hitch);
            cart.transform.rotation = rig.transform.rotation;
            GameObject body = new("Body");
            body.transform.SetParent(cart.transform, false);
            body.transform.localPosition = new Vector3(0f, .5f, 0f);
            body.AddComponent<BoxCollider>().size = new Vector3(1.6f, 1f, 1.8f);
            cart.AddComponent<ElephantCart>();
            Logger.LogInfo("Elephant Cart hitched behind the rig.");
        }
    }

    /// <summary>The cart towed behind the Elephant rig.</summary>
    public sealed class ElephantCart : MonoBehaviour { }
}
