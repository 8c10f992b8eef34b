// Stand-in for the optional visual mod EVE's (assembly Atmosphere) types that the mod reads by
// reflection; the mod is not on these machines. Plain data the host fills, plus the shadows renderer's
// command-buffer rebuild and the screen renderer's switch.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Atmosphere
{
    public class CloudsManager : MonoBehaviour
    {
        public static List<CloudsObject> ObjectList = new List<CloudsObject>();
    }

    public class CloudsObject : MonoBehaviour
    {
        public CelestialBody celestialBody;
        public string body;
        public Clouds2D layer2D;
        public CloudsRaymarchedVolume layerRaymarchedVolume;
        public CloudsVolume layerVolume;
        public CloudsMaterial settings;
    }

    public class Clouds2D
    {
        public GameObject CloudMesh;
        public Behaviour ScaledShadowProjector;
        public Material screenSpaceShadowMaterial;
    }

    public class CloudsRaymarchedVolume
    {
        public CelestialBody parentCelestialBody;
        public TextureWrapper cloudColorMap;
        public Material screenspaceShadowMaterial;
        public Renderer volumeMeshrenderer;
        public GameObject volumeHolder;
    }

    public class CloudsVolume { public VolumeManager volumeManager; }
    public class VolumeManager { public GameObject translator; }
    public class CloudsMaterial { public TextureWrapper _MainTex; }
    public class TextureWrapper { public Texture textureValue; }

    public class AtmosphereObject : MonoBehaviour
    {
        public CelestialBody celestialBody;
        public string body;
        public AtmosphereVolume atmosphere;
    }

    public class AtmosphereVolume { public GameObject AtmosphereMesh; }

    public class DeferredRaymarchedRendererNotifier : MonoBehaviour { public CloudsRaymarchedVolume volume; }
    public class DeferredRendererNotifier : MonoBehaviour { }

    public class DeferredRaymarchedVolumetricCloudsRenderer : MonoBehaviour
    {
        public static Dictionary<Camera, DeferredRaymarchedVolumetricCloudsRenderer>
            CameraToDeferredRaymarchedVolumetricCloudsRenderer = new Dictionary<Camera, DeferredRaymarchedVolumetricCloudsRenderer>();
        public List<CloudsRaymarchedVolume> volumesAdded = new List<CloudsRaymarchedVolume>();
        public List<VolumeBounds> volumesBounds = new List<VolumeBounds>();
        public bool renderingEnabled;
        public DeferredRaymarchedRendererToScreen deferredRaymarchedRendererToScreen;
    }

    public class VolumeBounds { public CloudsRaymarchedVolume layer; }

    public class DeferredRaymarchedRendererToScreen : MonoBehaviour
    {
        public void SetActive(bool active) { enabled = active; }
    }

    public class ScreenSpaceShadowsManager : MonoBehaviour
    {
        public static ScreenSpaceShadowsManager instance;
        public Dictionary<Camera, ScreenSpaceShadowsRenderer> cameraToShadowsRenderer = new Dictionary<Camera, ScreenSpaceShadowsRenderer>();
        public List<Material> cloud2DShadowMaterials = new List<Material>(), eclipseMaterials = new List<Material>();
        public bool lightVolumeShadowEnabled;
        public Material lightVolumeShadowMaterial;
    }

    public class ScreenSpaceShadowsRenderer : MonoBehaviour
    {
        public CommandBuffer renderingCommandBuffer = new CommandBuffer();

        /// <summary>Records one screen pass per cloud shadow, per eclipse, then the light volume if any.</summary>
        public void UpdateCommandBuffer(List<Material> clouds, List<Material> eclipses, Material lightVolume)
        {
            renderingCommandBuffer.Clear();
            foreach (Material material in clouds) renderingCommandBuffer.Blit(null, null, material);
            foreach (Material material in eclipses) renderingCommandBuffer.Blit(null, null, material);
            if (lightVolume != null) renderingCommandBuffer.Blit(null, null, lightVolume);
        }
    }
}
