using UnityEngine;

/// <summary>
/// Hands a downloaded install pack to the system to install.
/// </summary>
public class UpdateApk : MonoBehaviour
{
    static UpdateApk instance = null;

    public static UpdateApk Instance { get { return instance; } }

    void Awake()
    {
        instance = this;
    }

    public void installApk(string path)
    {
        Application.OpenURL("file://" + path);
    }
}
