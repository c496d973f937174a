/*
 * Runs a loading screen that persists across scene loads, showing a progress percentage, a detail
 * line and a logo over two story backgrounds that slide side by side. Open or SetText calls Init,
 * which loads the story textures and fills bg1 and bg2, and Close unloads them again. Update
 * slides the backgrounds once after StorySwitchRate seconds without interaction. The slide
 * components on bg1 and bg2 report back through MoveCallback, which refills the finished panel
 * from the shared storyIndex cursor and restarts the timer.
 */
using UnityEngine;
using System.Collections.Generic;
///<summary>
///该脚本挂接对象，必须在2dRoot下
///</summary>
public class LoadingAsset : MonoBehaviour
{
    //提示loading中的enum
    public enum uiState
	{
		Open,
        Close,
		Loading,
        NotLoad,
	}

    public UITexture logo;
    public UITexture bg1;
    public UITexture bg2;
	//---------------------------------------------------
	public string strLog = @"loading_logo";
	
    /// <summary>
    /// Filled from storyTextureStringList by Init and emptied by Close, so it holds textures only
    /// while the screen is open.
    /// </summary>
    List<Texture> storyTextureList = new List<Texture>();
    public List<string> storyTextureStringList;
    public float StorySwitchRate = 3f;//故事切换时间间隔
    public float StorySwitchTime = 0.2f; //拉动切换背景的移动时间

    public UIButton LeftButton;
    public UIButton RightButton;
    /// <summary>
    /// Cursor to the next story texture to assign; InitBGTexture wraps it before use and advances
    /// it after.
    /// </summary>
    int storyIndex ;
    /// <summary>
    /// Set once an automatic slide starts so Update does not trigger it every frame; the button
    /// handlers and both callbacks clear it.
    /// </summary>
    bool pauseStorySwitch;
    Texture t_logo;

    public UILabel progress;
    public UILabel detail;

    public float m_updateProgress = 0.0f;
    public GameObject controller;
    //--------------------------------------------------------------------
    float m_storyBeginTime = 0;
    static LoadingAsset	instance;
	
	public static LoadingAsset	Instance
	{
		get 
		{
			// A missing instance is only logged, and null is still returned.
			if(instance == null)
			{
				Debug.LogError("loadingasset instance in null");
			}
			
			return instance;
		}
	}
    void Awake()
    {
		UIRoot ur = GetComponent<UIRoot>();
		if(ur != null)
		{
			ur.maximumHeight = ur.activeHeight;
		}
		
		instance = this;
        // Kept across scene loads; the widgets stay hidden until Init shows them.
        DontDestroyOnLoad(gameObject);
        UIEventListener.Get(LeftButton.gameObject).onClick = OnClickLeft;
        UIEventListener.Get(RightButton.gameObject).onClick = OnClickRight;
        LeftButton.gameObject.SetActive(false);
        RightButton.gameObject.SetActive(false);
        progress.gameObject.SetActive(false);
        detail.gameObject.SetActive(false);
        logo.gameObject.SetActive(false);
    }
	
	void Update()
    {
        if (progress != null)
        {
            // For example, 0.456 is shown as "45.60%".
            progress.text = (m_updateProgress*100).ToString("f2") + "%";
        }

        // With a rate of 3 and a timer started at 10s, the slide fires on the first frame after
        // 13s.
        if (Time.time - m_storyBeginTime > StorySwitchRate && pauseStorySwitch == false && bg1 != null && bg2 != null)
        {
            StartDragMove(true);
            pauseStorySwitch = true;
        }

    }

    public void Init() 
    {
        if (bg1 == null || bg2 == null)
            return;
        storyTextureList.Clear();
        foreach (string key in storyTextureStringList)
        {
            Texture textureFile = Resources.Load(key, typeof(Texture)) as Texture;
            storyTextureList.Add(textureFile);
        }

        // Starting from index 0, bg1 gets texture 0, bg2 gets texture 1, and storyIndex ends at 2.
        InitBGTexture(bg1, true);
        InitBGTexture(bg2, true);
        if (logo != null)
        {
            t_logo = Resources.Load(strLog, typeof(Texture)) as Texture;
            logo.mainTexture =t_logo;
        }

        AdjustBgSize();

        bg1.transform.localPosition = Vector3.zero;
        // bg2 sits one panel width to the right of bg1, so the two tile horizontally for sliding.
        bg2.transform.localPosition = new Vector3(bg1.width, 0, 0);

        m_storyBeginTime = Time.time;
        
        LeftButton.gameObject.SetActive(true);
        RightButton.gameObject.SetActive(true);
        progress.gameObject.SetActive(true);
        detail.gameObject.SetActive(true);
        logo.gameObject.SetActive(true);

    }
    void StartDragMove(bool direction)
    {
        DragEvent de1 = bg1.GetComponent<DragEvent>();
        if (de1 != null)
        {
            de1.StartDragMove(direction);
        }

        DragEvent de2 = bg2.GetComponent<DragEvent>();
        if (de2 != null)
        {
            de2.StartDragMove(direction);
        }
    }

    public void OnClickLeft(GameObject o)
    {

        // False slides toward the previous story; the right button passes true.
        StartDragMove(false);
        //重置故事计时
        pauseStorySwitch = false;
        m_storyBeginTime = Time.time;
    }
    public void OnClickRight(GameObject o)
    {
        StartDragMove(true);
        pauseStorySwitch = false;
        m_storyBeginTime = Time.time;
    }

    /// <summary>
    /// Wraps the cursor before reading it, so with 3 textures an index of 3 becomes 0 and -1
    /// becomes 2, then assigns that texture, makes sure a DragEvent with these callbacks is
    /// attached, and steps the cursor in the given direction.
    /// </summary>
    void InitBGTexture(UITexture t,bool bDirection )
    {
        if (storyTextureList == null)
        {
            return;
        }
        if (storyIndex >= storyTextureList.Count)
        {
            storyIndex = 0;
        }
        if (storyIndex < 0)
        {
            storyIndex = storyTextureList.Count - 1;
        }

        if (t != null)
        {
            t.mainTexture = storyTextureList[storyIndex];
            t.MakePixelPerfect();

            DragEvent de = t.GetComponent<DragEvent>();
            if (null == de)
            {
                de = t.gameObject.AddComponent<DragEvent>();
            }
            de.StorySwitchTime = StorySwitchTime;
            de.moveCallback = this.MoveCallback;
			de.clickCallback = this.ClickCallBack;
        }

        if (bDirection)
        {
            storyIndex++;
        }
        else
        {
            storyIndex--;
        }
        
    }
    /// <summary>
    /// When reset is true, the panel that slid out receives the next story texture in the slide
    /// direction and is resized, so the two panels keep alternating.
    /// </summary>
    void MoveCallback(UITexture texture, bool reset, bool bDirection)
    {
        if (reset)
        {
            InitBGTexture(texture, bDirection);
            AdjustBgSize();
        }
        //重置故事计时
        pauseStorySwitch = false;
        m_storyBeginTime = Time.time;
    }
    void ClickCallBack()
    {
        //重置故事计时
        pauseStorySwitch = false;
        m_storyBeginTime = Time.time;

    }
    public void SetText(string _text)
    {
        if (detail != null)
        {
            detail.text = _text;
        }
        // Calling SetText while the controller is inactive opens the screen, which reloads the
        // textures through Init.
        if (controller != null && !controller.activeInHierarchy)
        {
            Open();
        }
    }
    public void Open()
    {

        Init();
        if (controller != null)
        {
            controller.SetActive(true);
        }
        transform.root.gameObject.SetActive(true);
    }
    public void SetUpdateProgress(float mProgress)
    {
        m_updateProgress = mProgress;
    }

	
	public void Close()
    {
        if (controller != null)
        {
            controller.SetActive(false);
        }
        // The panel textures are cleared before the story textures are unloaded, so no widget
        // still points at an unloaded asset.
        transform.root.gameObject.SetActive(false);
        if (logo != null)
        {
            Resources.UnloadAsset(t_logo);
            t_logo = null;
        }
		

        if (bg1 != null)
        {
			
            bg1.mainTexture = null;
		
        }
        if (bg2 != null)
        {

            bg2.mainTexture = null;
        }
		
		foreach(Texture t in storyTextureList)
		{
			Resources.UnloadAsset(t);
		}
		
		storyTextureList.Clear();
		
        LeftButton.gameObject.SetActive(false);
        RightButton.gameObject.SetActive(false);
        progress.gameObject.SetActive(false);
        detail.gameObject.SetActive(false);
        logo.gameObject.SetActive(false);

        // Frees any remaining assets that nothing references after the explicit unloads.
        Resources.UnloadUnusedAssets();
    }

	/// <summary>
	/// Returns (1,1) when there is no child named "Camera" or it has no AnchorCamera; otherwise the
	/// full-screen scale converted into this object's local space.
	/// </summary>
	Vector2 GetScreenSize()
	{

		GameObject root2d = gameObject;
		
		Vector2 _size = Vector2.one;
		Transform t = root2d.transform.FindChild("Camera");
		
		if(t != null)
		{
			AnchorCamera ac = t.GetComponent<AnchorCamera>();
			
			if(ac != null)
			{
				Vector3 vScale = ac.GetFullScreenScale();
				
				vScale = ac.WorldScaleToLoaclScale(gameObject.transform, vScale);
				
				_size = new Vector2(vScale.x,vScale.y);
			}
		}
		
		return _size;
	}

    void AdjustBgSize()
    {
        
        float _scale = 0;
		// Scales a 1024x768 layout to the screen width, keeping a 4:3 ratio. For example, a width
		// of 2048 gives a scale of 2 and panels of 2048x1536; the (1,1) fallback gives 1x1.
		_scale = GetScreenSize().x / 1024f;
        
		int width = Mathf.RoundToInt(1024 * _scale);
		int height = Mathf.RoundToInt(768 * _scale);
		Debug.Log("_scale==============" + _scale);
        if (bg1 != null)
        {
            // MakePixelPerfect is overridden by the explicit size right after it, and the collider
            // is set to the same size so drags register over the whole panel.
            bg1.MakePixelPerfect();
            bg1.width = width;
            bg1.height = height;


            BoxCollider c = bg1.GetComponent<BoxCollider>();
            if (c != null)
            {
                c.center = new Vector3(0, 0, 0);
                c.size = new Vector3(width, height, 0);
            }
        }
        if (bg2 != null)
        {
            bg2.MakePixelPerfect();
            bg2.width = width;
            bg2.height = height;
            BoxCollider c = bg2.GetComponent<BoxCollider>();
            if (c != null)
            {
                c.center = new Vector3(0, 0, 0);
                c.size = new Vector3(width, height, 0);
            }
        }
    }
}
