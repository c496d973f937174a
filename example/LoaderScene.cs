using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;

// The loader scene, built in code as the scene file would hold it, and what its screen shows.
// Unity can't run here, so this does the engine's part: it builds the objects, runs frames and
// clicks buttons.
public class LoaderScene
{
    public LoadingScript Loader;
    public SplashController Splash;
    public LoadingAsset Loading;
    public LoadMsg Box;

    // Builds the scene for a CDN base URL; configure may change the loader's fields before the
    // scene wakes up.
    public static LoaderScene Build(string cdn, Action<LoaderScene> configure = null)
    {
        Engine.Clear();
        LoaderScene scene = new LoaderScene();
        List<GameObject> roots = new List<GameObject>();

        GameObject loader = Root("Loader", roots);
        scene.Loader = loader.AddComponent<LoadingScript>();
        scene.Loader.Url = cdn;
        scene.Loader.Url_INI_Path = cdn + "/version.ini";
        scene.Loader.Url_APK_Direct = cdn + "/Apk";
        scene.Loader.m_scriptsPath = new[] { "scripts/Game" };
        scene.Loader.m_mainScriptPath = "scripts/Game";
        scene.Loader.m_mainName = "SampleGame";
        scene.Loader.m_extension = ".assetbundle";
        scene.Loader.m_encryptIndex = 0;

        GameObject splash = Root("Splash", roots);
        splash.AddComponent<UIRoot>();
        scene.Splash = splash.AddComponent<SplashController>();
        GameObject splashController = Child(splash, "controller");
        scene.Splash.controller = splashController;
        scene.Splash.bg = Child(splashController, "bg").AddComponent<UITexture>();
        scene.Splash.logo = Child(splashController, "logo").AddComponent<UITexture>();
        AddCamera(splash);

        GameObject ui = Root("LoadingUI", roots);
        ui.AddComponent<UIRoot>();
        LoadingAsset loading = scene.Loading = ui.AddComponent<LoadingAsset>();
        GameObject controller = Child(ui, "controller");
        controller.SetActive(false);
        loading.controller = controller;
        loading.logo = Child(controller, "logo").AddComponent<UITexture>();
        loading.bg1 = Child(controller, "bg1").AddComponent<UITexture>();
        loading.bg1.gameObject.AddComponent<BoxCollider>();
        loading.bg2 = Child(controller, "bg2").AddComponent<UITexture>();
        loading.bg2.gameObject.AddComponent<BoxCollider>();
        loading.LeftButton = Child(controller, "LeftButton").AddComponent<UIButton>();
        loading.RightButton = Child(controller, "RightButton").AddComponent<UIButton>();
        loading.progress = Child(controller, "progress").AddComponent<UILabel>();
        loading.detail = Child(controller, "detail").AddComponent<UILabel>();
        loading.storyTextureStringList = new List<string> { "story_01", "story_02", "story_03" };
        AddCamera(ui);

        GameObject box = Root("MessageBox", roots);
        scene.Box = box.AddComponent<LoadMsg>();
        GameObject frame = Child(box, "msgController");
        frame.SetActive(false);
        scene.Box.msgController = frame;
        scene.Box.detailLable = Child(frame, "detail").AddComponent<UILabel>();
        scene.Box.okButton = Child(frame, "okButton").AddComponent<UIButton>();
        scene.Box.okLabel = Child(scene.Box.okButton.gameObject, "label").AddComponent<UILabel>();
        scene.Box.cancelButton = Child(frame, "cancelButton").AddComponent<UIButton>();
        scene.Box.cancelLabel = Child(scene.Box.cancelButton.gameObject, "label").AddComponent<UILabel>();

        Root("UpdateApk", roots).AddComponent<UpdateApk>();
        Root("MyLog", roots).AddComponent<MyLog>();

        if (configure != null)
        {
            configure(scene);
        }
        // On iPhone and the Mac editor the game's scripts are built into the app.
        if (Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXEditor)
        {
            Assembly.Load("Game");
        }
        // The loader comes last, so every other script is awake when it starts.
        roots.Remove(loader);
        roots.Add(loader);
        foreach (GameObject go in roots)
        {
            go.SetActive(true);
        }
        return scene;
    }

    static GameObject Root(string name, List<GameObject> roots)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        roots.Add(go);
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }

    static void AddCamera(GameObject root)
    {
        GameObject cam = Child(root, "Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<AnchorCamera>();
    }

    // Whether the loader has started the game: it turns itself off once it has.
    public bool GameStarted { get { return !Loader.enabled; } }

    public bool BoxOpen { get { return Box.IsOpen; } }

    // Runs frames until the condition holds or the time is up; tells whether it held.
    public bool RunUntil(Func<bool> condition, double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end)
            {
                return false;
            }
            Engine.Frame();
            Thread.Sleep(10);
        }
        return true;
    }

    // Clicks the open box's ok or cancel button.
    public void Click(bool ok)
    {
        (ok ? Box.okButton : Box.cancelButton).gameObject.SendMessage("OnClick");
    }

    // One line of what the screen shows.
    public string Show()
    {
        List<string> parts = new List<string>();
        if (Splash.controller.activeInHierarchy)
        {
            parts.Add("splash: " + Name(Splash.bg.mainTexture) + " + " + Name(Splash.logo.mainTexture));
        }
        if (Loading.controller.activeInHierarchy)
        {
            parts.Add("loading: " + Loading.detail.text + " [" + Loading.progress.text + "]");
        }
        if (Box.IsOpen)
        {
            string buttons = Box.cancelButton.gameObject.activeSelf ? "[cancel: " + Box.cancelLabel.text + "] " : "";
            parts.Add("box: " + Box.detailLable.text + " " + buttons + "[ok: " + Box.okLabel.text + "]");
        }
        return string.Join(" | ", parts.ToArray());
    }

    static string Name(Texture t)
    {
        return t == null ? "none" : t.name;
    }
}
