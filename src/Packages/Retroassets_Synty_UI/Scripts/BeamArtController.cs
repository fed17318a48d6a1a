/*
 * Three beam kinds in the RetroArsenal namespace, with implicit values 0 to 2.
 */
using UnityEngine;
namespace RetroArsenal
{
    public enum BeamType
    {
        Type1,
        Type2,
        Type3
    }
}
