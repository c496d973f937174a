using UnityEngine;

/// <summary>
/// Sits on a UI root's child "Camera" and tells how big the whole screen is, in world units and in
/// a transform's local units.
/// </summary>
public class AnchorCamera : MonoBehaviour
{
    /// <summary>
    /// The screen's size in world units as the orthographic camera on this object sees it.
    /// </summary>
    public Vector3 GetFullScreenScale()
    {
        Camera cam = GetComponent<Camera>();
        float height = cam.orthographicSize * 2f;
        return new Vector3(height * cam.aspect, height, 1f);
    }

    /// <summary>
    /// A world size in t's local units.
    /// </summary>
    public Vector3 WorldScaleToLoaclScale(Transform t, Vector3 v)
    {
        Vector3 s = t.lossyScale;
        return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
    }
}
