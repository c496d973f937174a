/*
 * Shows a two-step splash screen. Open activates the controller object and starts the Splash
 * coroutine, which shows the first background and logo pair, waits logoTime1 seconds, shows the
 * second pair, waits logoTime2 seconds, invokes doSomething and then calls Close. Init loads each
 * pair from Resources after releasing the previous textures, and AdjustBgSize stretches the
 * background to the screen width in a 4:3 shape. Close hides the controller and unloads the
 * textures still held.
 */
using UnityEngine;
using System.Collections;

public class SplashController : MonoBehaviour
{
    public UITexture logo;
    public UITexture bg;
    public float logoTime1 = 1.000f;
    public float logoTime2 = 1.000f;
    public string strBg1 = "loading_04";
    public string strLogo1 = "logo_jianti";
    public string strBg2 = "loading_02";
    public string strLogo2 = "logo_tai";

    private Texture t_logo;
    private Texture t_bg;
    private string strBg;
    private string strLogo;
    public delegate void eventhandler();
    /// <summary>
    /// Invoked once per Open, after the second pair and before Close.
    /// </summary>
    public eventhandler doSomething;

    static SplashController instance = null;
    public static SplashController Instance
    {
        get
        {
            // A missing instance is logged but still returned as null.
            if (instance == null)
            {
                Debug.LogError("SplashController instance in null");
            }
            return instance;
        }
    }

    public GameObject controller;
	
	void Awake()
	{
        instance = this;

        UIRoot root = this.GetComponent<UIRoot>();
        // Runs only when the same object carries a UIRoot.
        if (root != null)
        {
            root.maximumHeight = root.activeHeight;
        }
	}

	IEnumerator Splash()
	{
		Init(1);
		yield return new WaitForSeconds(logoTime1);
		Init(2);
		yield return new WaitForSeconds(logoTime2);

	    if (doSomething != null)
	    {
	        doSomething();
	    }
		Close();
	}

    public void Close()
    {
        if (controller != null) controller.SetActive(false);

        if (bg != null)
        {
            Resources.UnloadAsset(t_bg);
            t_bg = null;
        }

        if (logo != null)
        {
            Resources.UnloadAsset(t_logo);
            t_logo = null;
        }
    }

    // 读取资源图片
    public void Init(byte status)
    {
        // Any status other than 1 or 2, such as 0, falls back to the first pair.
        switch (status)
        {
            case 1:
                strBg = strBg1;
                strLogo = strLogo1;
                break;
            case 2:
                strBg = strBg2;
                strLogo = strLogo2;
                break;
            default:
                strBg = strBg1;
                strLogo = strLogo1;
                break;
        }

        if(bg != null)
        {
            //读取背景
            // The pair shown before is released first.
            if (t_bg != null) Resources.UnloadAsset(t_bg);
            // A missing resource leaves t_bg null through the as cast.
            t_bg = Resources.Load(strBg, typeof(Texture)) as Texture;
            bg.mainTexture = t_bg;            
            // MakePixelPerfect sizes the widget from the texture, and AdjustBgSize then overrides
            // its width and height.
            bg.MakePixelPerfect();
            AdjustBgSize();
        }

        if(logo != null)
        {
            //读取启动界面图
            if (t_logo != null) Resources.UnloadAsset(t_logo);
            t_logo = Resources.Load(strLogo, typeof(Texture)) as Texture;
            logo.mainTexture = t_logo;    
            logo.MakePixelPerfect();
        }
    }

	void Update ()
	{

	}

    Vector2 GetScreenSize()
    {
        // 读取实际的屏幕尺寸
        GameObject root = this.gameObject;
        Vector2 result = Vector2.one;
        Transform cameraT = root.transform.FindChild("Camera");
        // Without a Camera child carrying an AnchorCamera, the size stays (1, 1).
        if (cameraT != null)
        {
            AnchorCamera camera = cameraT.GetComponent<AnchorCamera>();
            if (camera != null)
            {
                Vector3 scale = camera.GetFullScreenScale();
                scale = camera.WorldScaleToLoaclScale(this.gameObject.transform, scale);

                result = new Vector2(scale.x, scale.y);
            }
        }
        return result;
    }

    public void Open()
    {
        if (controller != null) 
            controller.SetActive(true);

        StartCoroutine(Splash());
    }
	
    //调节背景的尺寸
    void AdjustBgSize()
    {
        float scale = 0;
        if (bg != null)
        {
            bg.MakePixelPerfect();
            
            // Example: a screen width of 1280 local units gives scale 1.25 and a 1280 by 960
            // background; the (1, 1) fallback gives 1/1024, which rounds to 1 by 1.
            scale = GetScreenSize().x / 1024f;
            
            int width = Mathf.RoundToInt(1024f * scale);
            int height = Mathf.RoundToInt(768f * scale);
			
            bg.width = width;
            bg.height = height;
        }
    }

    
}
