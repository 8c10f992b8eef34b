// Stand-in for the optional visual mod Scatterer's types that the mod reads by reflection; the mod is
// not on these machines. Plain data the host fills.
using UnityEngine;

namespace Scatterer
{
    public class SkyNode : MonoBehaviour
    {
        public ProlandManager prolandManager;
        public SkySphereContainer skySphere;
        public ScaledScatteringContainer scaledScatteringContainer;
        public ScaledDepthScatteringContainer scaledDepthBufferScatteringContainer;
        public GameObject stockSkyGameObject;
        public LocalScatteringContainer localScatteringContainer;
    }

    public class ProlandManager { public CelestialBody parentCelestialBody; }
    public class SkySphereContainer { public Renderer skySphereMR; }
    public class ScaledScatteringContainer { public Renderer scaledScatteringMR; }
    public class ScaledDepthScatteringContainer { public Renderer scaledDepthScatteringMR; }
    public class LocalScatteringContainer { public Behaviour projector, screenSpaceScattering; }

    public class ScaledScatteringScreenCopy : MonoBehaviour { }
    public class ScaledDepthBufferScatteringScreenCopy : MonoBehaviour { }
}
