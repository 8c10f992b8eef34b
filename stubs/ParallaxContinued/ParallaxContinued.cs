// Stand-in for the optional visual mod Parallax Continued's types that the mod reads by reflection; the
// mod is not on these machines. Plain data the host fills.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Parallax.Scaled_System
{
    public class RaymarchedShadowsRenderer : MonoBehaviour
    {
        public static RaymarchedShadowsRenderer Instance;
        // Parallel lists: position i in each describes the same body.
        public List<CelestialBody> celestialBodies = new List<CelestialBody>();
        public List<GameObject> scaledBodies = new List<GameObject>();
        public List<MeshRenderer> meshRenderers = new List<MeshRenderer>();
        public CommandBuffer shadowCommandBuffer;
    }

    public class ScaledOnDemandComponent : MonoBehaviour { public ScaledBody scaledBody; }
    public class ScaledBody { public Material scaledMaterial; }
}
