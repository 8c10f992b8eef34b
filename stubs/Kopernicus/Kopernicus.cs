// Stand-in for the optional planet mod Kopernicus's ring component, which the mod looks up by
// reflection; the mod is not on these machines.
using UnityEngine;

namespace Kopernicus.Components
{
    public class Ring : MonoBehaviour { }
}
