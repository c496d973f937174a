/*
 * Runs the game's startup sequence. It picks a language text table. It then compares a bundled
 * version file with a stored copy and with one downloaded from Url_INI_Path, and copies bundled
 * files to persistent storage when needed. Depending on the result it may download and install a
 * new install package or run forced asset updates. Finally it loads assemblies from asset bundles
 * and attaches their components. Update reads m_state every frame, and coroutines, dialog buttons,
 * the network check and asset-manager callbacks move that state through SetState. While a
 * coroutine or dialog is active the state is parked at None. m_versionLocal and m_versionRemote
 * are shared by LoadVersion, EnterGame and the asset manager. Awake must run before Start and
 * Init, because it sets the paths and the text table they use.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Net;

/// <summary>
/// Loader component that exposes its last awakened instance through Instance; the public fields are
/// set in the inspector and control which bundles, types and servers are used.
/// </summary>
public class LoadingScript : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so if several loaders exist the one that woke last is returned.
    /// </summary>
    private static LoadingScript m_instance;
    /// <summary>
    /// Type name added to this object in Completed, looked up in the assembly stored under
    /// m_mainScriptPath or, on iOS and the macOS editor, passed to AddComponent as a string.
    /// </summary>
    public string m_mainName;
    /// <summary>
    /// Parallel to m_gameobjectName: entry i is attached to the object named m_gameobjectName[i],
    /// and nothing is attached unless both arrays exist and have equal length.
    /// </summary>
    public string[] m_otherName;
    public string[] m_gameobjectName;
    /// <summary>
    /// Key into m_scripts, so it must equal one of the m_scriptsPath entries for CreateMain and
    /// CreateOther to find an assembly.
    /// </summary>
    public string m_mainScriptPath;
    public string m_extension;
    /// <summary>
    /// Bundle paths requested by StartLoading; each entry also becomes a key of m_scripts, so
    /// entries must be unique.
    /// </summary>
    public string[] m_scriptsPath;
    /// <summary>
    /// CheckLoad reports Fail once a script's failCount reaches this; with 3, a script is requested
    /// up to four times (the first try plus three reloads).
    /// </summary>
    public int m_failCount = 3;
    /// <summary>
    /// Number of byte pairs EncryptBytes swaps; it also sets the minimum length, so with 8 only
    /// data longer than 16 bytes is changed.
    /// </summary>
    public int m_encryptIndex = 8;
    /// <summary>
    /// Filled by AddUpdateAssetsCallback and drained one entry per frame in the ReceiveMassage
    /// state, so callbacks run from Update.
    /// </summary>
    private Queue<DownloadCallbackContainer> m_downLoadCompletedCallbackQueue = new Queue<DownloadCallbackContainer>();
    /// <summary>
    /// Sent as the sixth "$"-separated field by SendMessageToMain.
    /// </summary>
    public string SVersion = "1.0.0";
    /// <summary>
    /// Pack keys containing this text have their config saved in CopySource, and CopyPackVersionTo
    /// drops them from the target when the source lacks them.
    /// </summary>
    private string ADD_PACK_NAME = "resources_forceupdate";
    /// <summary>
    /// Pack key whose config file CopySource also saves to persistent storage.
    /// </summary>
    private string SCRIPT_SOURCE = "resources_script";
    /// <summary>
    /// Starts equal to m_checkWaitTime, so the first EndWait call returns true at once;
    /// SetWait(true) resets it to zero to start a new 3 second delay.
    /// </summary>
    private float m_waitTime = 3f;
    private float m_checkWaitTime = 3f;
    /// <summary>
    /// Length the text list is padded to in Awake; GetText clamps indices at this value minus one.
    /// </summary>
    private int m_maxTextCount = 50;

    public static LoadingScript Instance
    {
        get
        {
            return m_instance;
        }
    }

    public TextVersionContainerEx VersionRemote
    {
        get
        {
            return m_versionRemote;
        }
    }

    public TextVersionContainerEx VersionLocal
    {
        get
        {
            return m_versionLocal;
        }
    }

    public AssetPackManagerEx AssetManager
    {
        get
        {
            return m_assetManager;
        }
    }

    public SplashController SplashManager
    {
        get
        {
            return m_splashManager;
        }
    }

    public LoadingAsset UiManager
    {
        get
        {
            return m_uiManager;
        }
    }

    public LoadMsg UiMessageBob
    {
        get
        {
            return m_uiMessageBob;
        }
    }

    public UpdateApk UiAndroidManager
    {
        get
        {
            return m_uiAndroidManager;
        }
    }

    /// <summary>
    /// Taken from the remote file's open-asset flag; EnterGame clears it when the local game
    /// version is above the remote high version.
    /// </summary>
    public bool CanLoadAsset
    {
        get
        {
            return m_canLoadAsset;
        }
    }

    /// <summary>
    /// Set only in LoadVersion when neither the stored nor the bundled version file meets the
    /// remote old game version.
    /// </summary>
    public bool ApkTooOld
    {
        get
        {
            return m_apkTooOld;
        }
    }

    /// <summary>
    /// Chooses the language, loads the text table, registers the singleton and builds every path
    /// used later; it makes no network calls.
    /// </summary>
    void Awake()
    {
		// A saved "LanguageIndex" preference overrides the inspector StateType; with none saved, a
		// non-zero StateType is stored so later runs keep it.
		if (!PlayerPrefs.HasKey("LanguageIndex")) {
			if (StateType != 0) {
				PlayerPrefs.SetInt ("LanguageIndex", StateType);
			}
		} else {
				StateType = PlayerPrefs.GetInt ("LanguageIndex");
		}

        // The resource name is "language" followed by the index, so StateType 2 loads "language2".
        m_text = Resources.Load<StateScriptable>("language" + StateType.ToString());
        // Without a table, entries "0" to "49" are created so GetText never indexes past the list.
        if (m_text == null)
        {
            m_text = ScriptableObject.CreateInstance<StateScriptable>();
            m_text.TextsList = new List<string>();
            for (int i = 0; i < m_maxTextCount; ++i)
            {
                m_text.TextsList.Add(i.ToString());
            }
        }
        else
        {
            if (m_text.TextsList == null)
            {
                m_text.TextsList = new List<string>();
            }
            // Pads a short list with index strings, so a table of 30 entries gets "30" to "49"
            // appended; longer lists are kept as they are.
            for (int i = m_text.TextsList.Count; i < m_maxTextCount; ++i)
            {
                m_text.TextsList.Add(i.ToString());
            }
        }
        
        m_instance = this;
        m_apkTooOld = false;
        // Persistent object that hosts LogForThread, which the LogForThread.Log calls in this
        // class write through.
        GameObject go = new GameObject("LogForThread");
        DontDestroyOnLoad(go);
        go.AddComponent<LogForThread>();

        m_flagState = new FlagState();
        m_externalPath = Application.persistentDataPath;
        m_innerPath = Application.streamingAssetsPath;
        
        switch (Application.platform)
        {
            
            case RuntimePlatform.WindowsEditor:
                m_innerPath = "file://" + m_innerPath;
                break;
            case RuntimePlatform.IPhonePlayer:
                m_innerPath = "file://" + m_innerPath;
                m_innerPath = Uri.EscapeUriString(m_innerPath);
                break;
            case RuntimePlatform.OSXEditor:
                m_innerPath = "file://" + m_innerPath;
                m_innerPath = Uri.EscapeUriString(m_innerPath);
                break;
            case RuntimePlatform.PS3:
                break;
            case RuntimePlatform.XBOX360:
                break;
            case RuntimePlatform.Android:
                break;
        }
        
        // Three version files are used: the bundled read-only copy, the persistent working copy,
        // and the download target for the remote file.
        m_innerVersionDecodePath = m_innerPath + "/version.ini";
        m_externalVersionDecodePath = m_externalPath + "/version.ini";
        m_remoteVersionPath = m_externalPath + "/version.tmp.ini";
        
        // Suffix of the install package's file name; LoadVersion and DownloadInstallPack put a
        // version and platform prefix in front of it.
        m_installPackName = "longqizhange.apk";
        // Stays 0 until LoadVersion reaches the download; Update counts hint time only while it is
        // 1.
        m_loadVersionStep = 0;

        DebugMessageTest("INI_PATH : " + Url_INI_Path);
        DebugMessageTest("APK_DIRECT : " + Url_APK_Direct);
    }

    /// <summary>
    /// Sizes the script containers, gets the UI singletons and starts Init, either directly or
    /// through the splash controller once it has finished.
    /// </summary>
    void Start()
    {
        // Keeps the device awake during long copies and downloads.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        m_scriptCount = m_scriptsPath.Length;
        m_scripts = new Dictionary<string, Assembly>(m_scriptCount);
        m_scriptsLoadList = new List<ScriptInfo>(m_scriptCount);

        m_uiAndroidManager = UpdateApk.Instance;
        m_uiManager = LoadingAsset.Instance;
        m_uiMessageBob = LoadMsg.Instance;

        m_splashManager = SplashController.Instance;
        if (m_splashManager != null)
        {
            // Init is handed to the splash controller, so nothing else in the loading flow starts
            // until the splash calls it.
            m_splashManager.doSomething = Init;
            m_splashManager.Open();
        }
        else
        {
            Init();
        }
    }

    /// <summary>
    /// State machine: each frame it acts on m_state, and most cases either poll once or move to the
    /// next state.
    /// </summary>
    void Update()
    {
        // While idle, time is counted only when LoadVersion is downloading (step 1) and no dialog
        // is open; after 10 seconds the hint dialog opens and the timer restarts, and any other
        // condition resets it.
        if (m_state == eLoadingUpdateState.None)
        {
            if (m_loadVersionStep == 1 && m_uiMessageBob.IsOpen == false)
            {
                m_hintTime += Time.deltaTime;
                if (m_hintTime > 10.0f)
                {
                    m_hintTime = 0f;
                    ShowMessageBoxHint();
                }
            }
            else
            {
                m_hintTime = 0f;
            }
            // None does nothing further, so a coroutine or callback must call SetState for the
            // flow to resume.
            return;
        }
        else
        {
            m_hintTime = 0f;
        }
        switch (m_state)
        {
            // Shows text 0 and starts all script bundle requests, then moves to Update, which
            // polls them every frame.
            case eLoadingUpdateState.InitStartLoading:
                DebugMessageTest("InitStartLoading");
                ShowUIText(GetText(0));
                StartLoading();
                SetState(eLoadingUpdateState.Update);
                break;
            case eLoadingUpdateState.Update:
                DebugMessageTest("Update");
                // ForUpdate returns true only when the last pending script request is resolved.
                if (ForUpdate())
                {
                    SetState(eLoadingUpdateState.Completed);
                }
                break;
            // After the components are attached the loader disables itself, so Update stops
            // running; setting None only matters if it is enabled again.
            case eLoadingUpdateState.Completed:
                DebugMessageTest("Completed");
                Completed();
                if (m_uiManager != null)
                {
                    m_uiManager.Close();
                    m_uiMessageBob.Close();
                }
                this.enabled = false;
                SetState(eLoadingUpdateState.None);
                break;
            // Starts the forced asset download; ShowProgress then refreshes the UI every frame
            // until the completion callback queues the next state.
            case eLoadingUpdateState.ReloadAssetFormAssetManager:
                DebugMessageTest("ReloadAssetFormAssetManager");
                LoadForceUpdateAsset();
                SetState(eLoadingUpdateState.ShowProgress);
                break;
            // Runs one queued callback per frame; the queued callbacks are SetState calls, so
            // running one replaces ReceiveMassage with the next state.
            case eLoadingUpdateState.ReceiveMassage:
                DebugMessageTest("ReceiveMassage m_downLoadCompletedCallbackQueue.Count = " + m_downLoadCompletedCallbackQueue.Count.ToString());
                if (m_downLoadCompletedCallbackQueue.Count > 0)
                {
                    DownloadCallbackContainer callback = m_downLoadCompletedCallbackQueue.Dequeue();
                    DebugMessageTest("ReceiveMassage Execute Method name = " + (callback.Callback == null ? "NULL" : callback.Callback.Method.Name));
                    if (callback != null && callback.Callback != null)
                    {
                        callback.Callback(callback.Parm);
                        callback.Callback = null;
                        callback.Parm = null;
                    }
                }
                break;
            // Switching to None before starting keeps this case from firing again next frame, and
            // m_inCoroutineFunction stops a second LoadVersion while one is running; the coroutine
            // is started by name so OnApplicationQuit can stop it.
            case eLoadingUpdateState.StartLoadVersion:
                DebugMessageTest("StartLoadVersion m_inCoroutineFunction = " + m_inCoroutineFunction.ToString());
                SetState(eLoadingUpdateState.None);
                if (m_inCoroutineFunction == false)
                {
                    ShowUIText(GetText(1));
                    StartCoroutine("LoadVersion");
                }
                break;

            // Every 3 seconds (m_checkWaitTime), when the device is reachable, the stored callback
            // runs once and is cleared. When it is not reachable, the wait restarts and a dialog
            // offers quit (cancel) or retry (ok sets CheckNetwork again), with the state parked at
            // None meanwhile.
            case eLoadingUpdateState.CheckNetwork:
                if (EndWait())
                {
                    if (NetWorkIsEnable())
                    {
                        DebugMessageTest("CheckNetwork is enable, Method name = " + (CheckNetworkCallback == null ? "NULL" : CheckNetworkCallback.Method.Name));
                        if (CheckNetworkCallback != null)
                        {
                            CheckNetworkCallback(null);
                            CheckNetworkCallback = null;
                        }
                    }
                    else
                    {
                        SetWait(true);
                        DebugMessageTest("CheckNetwork is disable, Function name = " + (CheckNetworkCallback == null ? "NULL" : CheckNetworkCallback.Method.Name));
                        SetState(eLoadingUpdateState.None);
                        ShowMessageBox(QuitApplication
                            , null
                            , SetState
                            , eLoadingUpdateState.CheckNetwork);
                    }
                }
                break;
            // Refreshes the download and decompression figures every frame while forced assets
            // load.
            case eLoadingUpdateState.ShowProgress:
                m_assetManager.WindUpAnAccount();
                ShowForceUpdateUIProgress(m_assetManager.CompressProgress
                   , m_assetManager.ProgressFoeceUpdateDoneSize
                   , m_assetManager.ProgressFoeceUpdateTotalSize);
                break;
            // Same pattern as StartLoadVersion: the state goes to None first so the coroutine
            // starts only once.
            case eLoadingUpdateState.DownloadInstallPack:
                SetState(eLoadingUpdateState.None);
                ShowUIText(GetText(2));
                StartCoroutine("DownloadInstallPack");
                DebugMessageTest("DownloadInstallPack LoadApk");
                break;
            // Moves to None first, so InstallPack is called only once.
            case eLoadingUpdateState.InstallPack:
                SetState(eLoadingUpdateState.None);
                InstallPack();
                break;
            case eLoadingUpdateState.EnterGame:
                SetState(eLoadingUpdateState.None);
                EnterGame(null);
                break;
            case eLoadingUpdateState.Dissimilarity:
                break;
        }
    }

    /// <summary>
    /// Sets up the UI and chooses the first state. With UseUpdateAsset, version loading starts at
    /// once if the device is reachable, and otherwise waits in CheckNetwork with
    /// ContinueLoadDecode. Without it, Android and the Windows editor load script bundles, iOS and
    /// the macOS editor go straight to Completed, and other platforms get no state change.
    /// </summary>
    private void Init()
    {
        // Only the case where both UI references are missing stops the loader here.
        if (m_uiManager == null && m_uiMessageBob == null)
        {
            if (m_uiManager == null)
            {
                DebugMessageTest("m_uiManager = NULL");
            }
            else
            {
                DebugMessageTest("m_uiMessageBob = NULL");
            }
            this.enabled = false;
            return;
        }

        m_uiManager.Open();
        m_uiMessageBob.Init();
        if (UseUpdateAsset)
        {
            // Raises the .NET limit on concurrent HTTP connections per host to 50.
            ServicePointManager.DefaultConnectionLimit = 50;
            if (NetWorkIsEnable())
            {
                DebugMessageTest("Start Network is enable");
                ContinueLoadDecode(null);
            }
            else
            {
                DebugMessageTest("Start Network is disable");
                CheckNetworkCallback = ContinueLoadDecode;
                SetState(eLoadingUpdateState.CheckNetwork);
            }
        }
        else
        {
            if (Application.platform == RuntimePlatform.Android ||
                Application.platform == RuntimePlatform.WindowsEditor)
            {
                SetState(eLoadingUpdateState.InitStartLoading);
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer ||
                     Application.platform == RuntimePlatform.OSXEditor)
            {
                SetState(eLoadingUpdateState.Completed);
            }
        }
    }

    /// <summary>
    /// Coroutine that finds or restores the local version file, downloads the remote one, and
    /// compares game versions. From the comparison it picks one path: enter the game directly,
    /// merge a newer bundled version into the stored data, or ask for an install package download.
    /// Files are copied from the bundle where needed.
    /// </summary>
    IEnumerator LoadVersion()
    {
        // Step 0 while the local file is located.
        m_loadVersionStep = 0;
        m_inCoroutineFunction = true;

        Stream versionIniStrem = null;
        // When the persistent version.ini is missing, the "ltemp" backup is restored first, then
        // "ltemptooold", and otherwise the bundled file is read into memory; the backups are
        // written further down before the stored file is replaced, so an interrupted run resumes
        // from them.
        if (File.Exists(m_externalVersionDecodePath) == false)
        {
            if (File.Exists(m_externalVersionDecodePath + "ltemp"))
            {
                File.Copy(m_externalVersionDecodePath + "ltemp", m_externalVersionDecodePath);
            }
            else if (File.Exists(m_externalVersionDecodePath + "ltemptooold"))
            {
                File.Copy(m_externalVersionDecodePath + "ltemptooold", m_externalVersionDecodePath);
            }
            else
            {
                DebugMessageTest("Load Local Decode Path = " + m_innerVersionDecodePath);
                WWW loadDecode = new WWW(m_innerVersionDecodePath);
                yield return loadDecode;
                DebugMessageTest("Load Local Decode to excit path = " + m_externalVersionDecodePath);
                versionIniStrem = WWWToStream(loadDecode);
                loadDecode = null;
            }
        }

        // With neither a persistent file nor a bundled stream, step becomes -1 and the state stays
        // None, so loading stops.
        if (File.Exists(m_externalVersionDecodePath) == false && versionIniStrem == null)
        {
            m_loadVersionStep = -1;
            DebugMessageTest("Can not find Local Decode Path = " + m_externalVersionDecodePath);
            SetState(eLoadingUpdateState.None);
            LogForThread.Log("LoadingScript LoadVersion can not find Decode path = " + m_externalVersionDecodePath);
            m_inCoroutineFunction = false;
            yield break;
        }

        // Step 1 marks the download phase for the hint timer in Update.
        m_loadVersionStep = 1;
        if (versionIniStrem != null)
        {
            m_versionLocal = new TextVersionContainerEx(versionIniStrem);
            versionIniStrem.Dispose();
            versionIniStrem.Close();
            versionIniStrem = null;
        }
        else
        {
            m_versionLocal = new TextVersionContainerEx(m_externalVersionDecodePath);
        }

        // The remote file is tried up to three times; each failed attempt adds one to retryCount,
        // so three failures give retryCount 3 and result false.
        int maxRetryCount = 3;
        int retryCount = 0;
        bool result = false;
        DebugMessageTest("Download remote Decode url = " + Url_INI_Path);
        while (true)
        {
            if (result)
            {
                break;
            }
            using (HttpDownloadForUnityEx hdu = new HttpDownloadForUnityEx(Url_INI_Path, m_remoteVersionPath, -1, false, false, null))
            {
                hdu.Log = false;
                // Download(true) is yielded, then Completed is polled once per frame until the
                // request finishes.
                yield return hdu.Download(true);
                while (hdu.Completed == false)
                {
                    yield return null;
                }
                hdu.Dispose();
                result = hdu.Result;
                if (result == false)
                {

                    retryCount++;
                }
            }
            if (retryCount >= maxRetryCount)
            {
                break;
            }
        }

        // Step 2 stops the hint timer, and a hint dialog left open from the download is closed.
        m_loadVersionStep = 2;
        if (m_uiMessageBob.IsOpen)
        {
            m_uiMessageBob.Close();
        }
        // On failure the whole LoadVersion reruns through ContinueLoadDecode once the network
        // check passes.
        if (result == false)
        {
            DebugMessageTest("Download remote Decode Fail");
            CheckNetworkCallback = ContinueLoadDecode;
            SetState(eLoadingUpdateState.CheckNetwork);
            m_inCoroutineFunction = false;
            yield break;
        }

        // The install package path is the persistent folder plus the remote game version formatted
        // with "_", the platform in brackets, and m_installPackName.
        m_versionRemote = new TextVersionContainerEx(m_remoteVersionPath);
        m_canLoadAsset = m_versionRemote.GetOpenAsset();
        this.m_installPackSavePath = this.m_externalPath + "/" + (this.m_versionRemote.GetGameVersion().intVersion.ToStringVersion("_") + "(" + this.PlatformType.ToString() + ")" + this.m_installPackName);
        StringVersionEx localGameVersion = m_versionLocal.GetGameVersion();
        StringVersionEx remoteGameVersion = m_versionRemote.GetGameVersion();
        StringVersionEx old = m_versionRemote.GetOldGameVersion();
        
        // The asset manager is created once; later runs only give it the new version containers.
        if (m_assetManager == null)
        {
            m_assetManager = new AssetPackManagerEx(PlatformType, m_versionRemote, m_versionLocal, Url);
        }
        else
        {
            m_assetManager.ResetDecode(m_versionRemote, m_versionLocal);
        }

        // canEdit decides whether the final block saves the local file and enters the game;
        // canSave records whether the local version meets the remote old-version minimum.
        bool canEdit = true;
        bool canSave = true;
        DebugMessageTest("Compare GameVersion");
        int remoteIsAhead = remoteGameVersion.Compare(localGameVersion);

        // When the remote game version is ahead of the stored one, the stored file is backed up
        // and the bundled version file is read to check whether the installed bundle is newer.
        if (remoteIsAhead > 0)
        {
            // Both names point at the stored container; tempVersionDecode may later be switched to
            // the bundled one, while backupVersionDecode keeps the stored one.
            var tempVersionDecode = m_versionLocal;
            var backupVersionDecode = m_versionLocal;
            canEdit = false;
            canSave = tempVersionDecode.CompareOldGameVersion(old) >= 0;
            // Too old: the stored file is deleted and its data kept as "ltemptooold"; otherwise it
            // is kept as "ltemp".
            if (canSave == false)
            {
                DebugMessageTest("Compare OldGameVersion 1 too old delete file");
                this.m_versionLocal.DeletedFile();
                this.m_versionLocal = null;
                tempVersionDecode = null;
                backupVersionDecode.Save(this.m_externalVersionDecodePath + "ltemptooold");
            }
            else
            {
                DebugMessageTest("Compare OldGameVersion 1 cantain this gameversion. version.ini save to temp file");
                tempVersionDecode.Save(this.m_externalVersionDecodePath + "ltemp");
                this.m_versionLocal = null;
            }

            // Reads the bundled version file; if it cannot be read, the coroutine ends with the
            // state still None.
            WWW loadDecode = new WWW(m_innerVersionDecodePath);
            yield return loadDecode;

            versionIniStrem = WWWToStream(loadDecode);
            if (versionIniStrem == null)
            {
                m_inCoroutineFunction = false;
                yield break;
            }
            m_versionLocal = new TextVersionContainerEx(versionIniStrem);
            versionIniStrem.Dispose();
            versionIniStrem.Close();
            versionIniStrem = null;
            // When the stored version was too old, the bundled version becomes the candidate and
            // is checked against the minimum itself.
            if (canSave == false)
            {
                tempVersionDecode = m_versionLocal;
                canSave = tempVersionDecode.CompareOldGameVersion(old) >= 0;
                DebugMessageTest("Replace tempVersionDecode");
            }
            localGameVersion = m_versionLocal.GetGameVersion();

            DebugMessageTest("Compare GameVersion Second");
            // Positive means the bundled version is newer than the candidate; zero means they are
            // equal, which is also the result when the candidate is the bundled container.
            int remoteIsAheadTemp = localGameVersion.Compare(tempVersionDecode.GetGameVersion());
            if (remoteIsAheadTemp >= 0 && canSave)
            {
                // Remote still ahead of the bundled version, so an install package is needed.
                var opCompare = remoteGameVersion.Compare(localGameVersion);
                if (opCompare > 0)
                {
                    canEdit = false;
                    // An install package already downloaded to the save path is installed right
                    // away, without another download.
                    if (this.m_versionRemote.GetOpenApk() && File.Exists(this.m_installPackSavePath))
                    {
                        this.SetState(eLoadingUpdateState.InstallPack);
                        m_inCoroutineFunction = false;
                        yield break;
                    }
                    else
                    {
                        DebugMessageTest("Compare OldGameVersion 2 contain this game version. temp file save to version.ini");
                        // Bundled newer than stored: the bundled files are copied if that is not
                        // yet done, then the bundled game, asset and pack versions are merged into
                        // the stored container, which stays the local one.
                        if (remoteIsAheadTemp > 0)
                        {
                            if (m_versionLocal.GetCopyDone() == false)
                            {
                                var e = CopySource(m_versionLocal);
                                // The copy runs inside this coroutine one frame at a time, and
                                // m_flagState.IsClose stops it when the application quits.
                                while (m_flagState.IsClose == false && e.MoveNext())
                                {
                                    yield return e.Current;
                                }
                            }
                            if (m_versionLocal.GetCopyDone())
                            {
                                CopyPackVersionTo(m_versionLocal, tempVersionDecode);
                                m_versionLocal = tempVersionDecode;
                            }
                        }
                        else if (remoteIsAheadTemp == 0)
                        {
                            if (tempVersionDecode.GetCopyDone() == false)
                            {
                                var e = CopySource(m_versionLocal);
                                while (m_flagState.IsClose == false && e.MoveNext())
                                {
                                    yield return e.Current;
                                }
                            }
                            if (m_versionLocal.GetCopyDone())
                            {
                                tempVersionDecode.SetCopyDone(true);
                            }
                            m_versionLocal = tempVersionDecode;
                        }

                        // The merged file is saved and the "ltemp" backup is removed, because its
                        // data is now in version.ini.
                        m_versionLocal.Save(m_externalVersionDecodePath);
                        tempVersionDecode = null;
                        if (File.Exists(m_externalVersionDecodePath + "ltemp"))
                        {
                            File.Delete(m_externalVersionDecodePath + "ltemp");
                        }
                        // When install packages are enabled the player is asked to download one;
                        // otherwise the final block enters the game.
                        if (this.m_versionRemote.GetOpenApk())
                        {
                            ShowMessageVersionTooOld(localGameVersion.version);
                        }
                        else
                        {
                            canEdit = true;
                        }
                    }
                }
                else
                {
                    // Remote not ahead of the bundled version: the bundled files are copied,
                    // merged into the stored container and saved, and the game continues.
                    DebugMessageTest("Compare OldGameVersion 3 contain this game version. temp file copy params form version.ini and delete version.ini and save to version.ini");
                    if (m_versionLocal.GetCopyDone() == false)
                    {
                        var e = CopySource(m_versionLocal);
                        while (m_flagState.IsClose == false && e.MoveNext())
                        {
                            yield return e.Current;
                        }
                    }
                    if (m_versionLocal.GetCopyDone())
                    {
                        CopyPackVersionTo(m_versionLocal, tempVersionDecode);
                    }

                    m_versionLocal = tempVersionDecode;
                    m_versionLocal.Save(m_externalVersionDecodePath);
                    tempVersionDecode = null;

                    if (File.Exists(m_externalVersionDecodePath + "ltemp"))
                    {
                        File.Delete(m_externalVersionDecodePath + "ltemp");
                    }
                    DebugMessageTest("Apk is cover install, now con continue game");
                    canEdit = true;
                }
            }
            else
            {
                // The bundled version is behind the candidate, or the candidate is below the
                // minimum: the install package is too old, and asset loading is turned off.
                DebugMessageTest("Compare OldGameVersion 2 too old");
                canEdit = false;
                m_canLoadAsset = false;
                m_apkTooOld = true;
                // Zero means the stored backup and the bundled file have the same game version.
                int oldGameVersionIsAheadlocal = backupVersionDecode.GetGameVersion().Compare(this.m_versionLocal.GetGameVersion());
                UnityEngine.Debug.Log("=================== compare = " + oldGameVersionIsAheadlocal);
                // The copy-done flag checked is the bundled one when the versions differ and the
                // stored backup's when they match; if it is not set, the bundled files are copied
                // using a fresh read of the bundled version file.
                if (oldGameVersionIsAheadlocal != 0 ? !m_versionLocal.GetCopyDone() : !backupVersionDecode.GetCopyDone())
                {
                    WWW loadDefaultDecode = new WWW(m_innerVersionDecodePath);
                    yield return loadDefaultDecode;

                    Stream versionIniDefaultStrem = WWWToStream(loadDefaultDecode);
                    TextVersionContainerEx versionDecodeDefault = new TextVersionContainerEx(versionIniDefaultStrem);
                    var copyDone = CopySource(versionDecodeDefault);
                    while (m_flagState.IsClose == false && copyDone.MoveNext())
                    {
                        yield return copyDone.Current;
                    }
                    if (versionDecodeDefault.GetCopyDone())
                    {
                        // Same version: the stored backup is marked done and kept; otherwise the
                        // bundled container becomes the local one.
                        if (oldGameVersionIsAheadlocal == 0)
                        {
                            backupVersionDecode.SetCopyDone(true);
                            backupVersionDecode.Save(m_externalVersionDecodePath);
                            m_versionLocal = backupVersionDecode;
                        }
                        else
                        {
                            m_versionLocal = versionDecodeDefault;
                            m_versionLocal.SetCopyDone(true);
                            m_versionLocal.Save(m_externalVersionDecodePath);
                        }
                    }
                }
                else
                {
                    // Copy already done, so the stored backup is restored as the local file.
                    backupVersionDecode.Save(m_externalVersionDecodePath);
                    m_versionLocal = backupVersionDecode;
                }
                if (File.Exists(m_externalVersionDecodePath + "ltemptooold"))
                {
                    File.Delete(m_externalVersionDecodePath + "ltemptooold");
                }
                // The dialog offers an install package download (ok) or entering anyway (cancel);
                // without install packages the game is entered directly.
                if (m_versionRemote.GetOpenApk())
                {
                    ShowMessageVersionTooOld(localGameVersion.version);
                }
                else
                {
                    SetState(eLoadingUpdateState.EnterGame);
                }
            }
        }

        // Reached with canEdit true when the remote version was not ahead or after a successful
        // merge; it saves the local file, runs the first-install copy from the bundle if needed,
        // then enters the game.
        if (canEdit)
        {
            m_versionLocal.Save(m_externalVersionDecodePath);
            if (m_versionLocal.GetCopyDone() == false)
            {
                WWW loadDecode = new WWW(m_innerVersionDecodePath);
                yield return loadDecode;
                versionIniStrem = WWWToStream(loadDecode);
                TextVersionContainerEx versionDecode = new TextVersionContainerEx(versionIniStrem);
                var copyDone = CopySource(versionDecode);
                while (m_flagState.IsClose == false && copyDone.MoveNext())
                {
                    yield return copyDone.Current;
                }
                if (versionDecode.GetCopyDone())
                {
                    m_versionLocal = versionDecode;
                    m_versionLocal.SetCopyDone(true);
                    m_versionLocal.Save(m_externalVersionDecodePath);
                }
            }
            SetState(eLoadingUpdateState.EnterGame);
        }
        // Cleared last, so StartLoadVersion can start LoadVersion again.
        m_inCoroutineFunction = false;
    }

    /// <summary>
    /// Reads each pack's bundled config .ini to gather the files it lists, then copies them from
    /// streaming assets to persistent storage. At most m_copyCountOneTime requests run at once and
    /// one pass runs per frame. It ends by storing whether every file arrived in the given
    /// container's copy-done flag and saving that container.
    /// </summary>
    private IEnumerator CopySource(TextVersionContainerEx versionDecode)
    {
        ShowUIText(GetText(3));
        bool copyDone = true;
        List<string> allFile = new List<string>();
        IEnumerator<KeyValuePair<string, PackVersionEx>> enumerator = versionDecode.Versions.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var pair = enumerator.Current;
            // Each key of Versions names a config .ini found under both roots.
            string path = m_innerPath + "/" + pair.Key + ".ini";
            string des = m_externalPath + "/" + pair.Key + ".ini";

            DebugMessageTest("First Install : Load Local FirstDecode Path = " + path);
            WWW loadDecode = new WWW(path);
            yield return loadDecode;

            DebugMessageTest("First Install : Load Local FirstDecode to excit path = " + des);
            Stream configIniStrem = WWWToStream(loadDecode);
            loadDecode = null;
            if (configIniStrem != null)
            {
                var configContainer = new TextConfigContainerEx(configIniStrem);
                var iCount = configContainer.FileList.Count;
                if (iCount > 0)
                {
                    string[] filesPath = new string[iCount];
                    configContainer.FileList.Keys.CopyTo(filesPath, 0);
                    allFile.AddRange(filesPath);
                }

                // Only the script pack config and forced-update pack configs are written to
                // persistent storage; the others are only read for their file lists.
                if (pair.Key.Equals(SCRIPT_SOURCE) || pair.Key.Contains(ADD_PACK_NAME))
                {
                    DebugMessageTest("Save ----------------------------------Pack Name = " + pair.Key);
                    configContainer.Save(des);
                }
                configContainer = null;
            }
            else
            {
                DebugMessageTest("!!!!!!!!!! First Install : Load Local FirstDecode to excit path Fail= " + des);
            }
        }
        enumerator.Dispose();
        // The total includes duplicates, and each duplicate is counted as done when it is skipped,
        // so progress still reaches the total: 3 entries with one repeat give 2 copies plus 1
        // skip, shown as 3 / 3.
        int iTotalSize = allFile.Count;
        List<CopyData> copyingQueue = new List<CopyData>();
        List<string> copyDoneList = new List<string>();
        int index = 0;

        do
        {
            // On Android, iOS and PS3 the file entry is appended without a "/", so entries are
            // expected to start with a separator; elsewhere a "/" is inserted, and backslashes
            // become forward slashes in both cases.
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.PS3:
                    // Fills the queue up to m_copyCountOneTime (20) requests; each file is added
                    // to copyDoneList when queued, so later repeats are skipped.
                    while (allFile.Count > 0 && copyingQueue.Count < m_copyCountOneTime)
                    {
                        string file = allFile[0];
                        if (copyDoneList.Contains(file) == false)
                        {
                            string oriPath = (m_innerPath + file).Replace('\\', '/');
                            string desPath = (m_externalPath + file).Replace('\\', '/');
                            copyingQueue.Add(new CopyData(oriPath, desPath));
                        }
                        else
                        {
                            index++;
                        }
                        allFile.RemoveAt(0);
                        copyDoneList.Add(file);
                    }
                    break;
                default:
                    while (allFile.Count > 0 && copyingQueue.Count < m_copyCountOneTime)
                    {
                        string file = allFile[0];
                        if (copyDoneList.Contains(file) == false)
                        {
                            string oriPath = (m_innerPath + "/" + file).Replace('\\', '/');
                            string desPath = (m_externalPath + "/" + file).Replace('\\', '/');
                            copyingQueue.Add(new CopyData(oriPath, desPath));
                        }
                        else
                        {
                            index++;
                        }
                        allFile.RemoveAt(0);
                        copyDoneList.Add(file);
                    }
                    break;
            }
            // Finished requests are written to disk and removed, and errors are retried through
            // ReLoad; a file dropped after its third error sets copyDone false. After each
            // removal, i and copyingSize are decreased so the next entry is not skipped.
            int copyingSize = copyingQueue.Count;
            for (int i = 0; i < copyingSize; ++i)
            {
                if (copyingQueue[i].www.isDone)
                {
                    if (string.IsNullOrEmpty(copyingQueue[i].www.error))
                    {
                        index++;
                        CopyData temp = copyingQueue[i];
                        copyingQueue.Remove(temp);
                        WWWToLocal(temp.www, temp.destinationPath);
                        temp = null;
                        ShowCopyFileUIProgress(index, iTotalSize);
                        i--;
                        copyingSize--;
                    }
                    else
                    {
                        DebugMessageTest("Copy Error Message : " + copyingQueue[i].www.error);
                        bool b = copyingQueue[i].ReLoad();
                        if (b == false)
                        {
                            DebugMessageTest("Copy Error File : " + copyingQueue[i].strUrl + "\r\nMessage : " + copyingQueue[i].www.error);
                            copyingQueue.RemoveAt(i);
                            i--;
                            copyingSize--;
                            copyDone = false;
                        }
                    }
                }
            }
            // One pass per frame; the loop ends once nothing is left to queue and nothing is in
            // flight.
            yield return null;

        } while (allFile.Count > 0 || copyingQueue.Count > 0);
        allFile.Clear();
        allFile = null;
        copyingQueue.Clear();
        copyingQueue = null;
        copyDoneList.Clear();
        copyDoneList = null;
        versionDecode.SetCopyDone(copyDone);
        versionDecode.Save();
    }

    /// <summary>
    /// One in-flight copy request, with the URL kept for retries and a count of failed attempts.
    /// </summary>
    private class CopyData
    {
        public WWW www;
        public string destinationPath;
        public string strUrl;

        private int failCount = 0;

        public CopyData(string url, string des)
        {
            strUrl = url;
            www = new WWW(url);
            destinationPath = des;
        }

        /// <summary>
        /// The first two errors start a new request and return true; the third returns false, so
        /// failCount goes 1, 2, then 3 for false.
        /// </summary>
        public bool ReLoad()
        {
            failCount++;
            if (failCount >= 3)
            {
                return false;
            }

            www = new WWW(strUrl);
            return true;
        }
    }

    /// <summary>
    /// Downloads the install package from Url_APK_Direct into a ".temp" file next to
    /// m_installPackSavePath and shows progress every frame. On success it renames the file and
    /// moves to InstallPack, so only a finished download sits at the path LoadVersion checks. On
    /// failure it waits for the network and restarts through ContinueLoadInstallPack.
    /// </summary>
    private IEnumerator DownloadInstallPack()
    {
        string path;
        // A non-empty Coop_ID is put before the package name in the remote file name only; the
        // local save name never contains it.
        if (string.IsNullOrEmpty(Coop_ID))
        {
            path = Url_APK_Direct + "/" + m_versionRemote.GetGameVersion().intVersion.ToStringVersion("_") + "(" + PlatformType.ToString() + ")" + m_installPackName;
        }
        else
        {
            path = Url_APK_Direct + "/" + m_versionRemote.GetGameVersion().intVersion.ToStringVersion("_") + "(" + PlatformType.ToString() + ")" + Coop_ID + m_installPackName;
        }
        DebugMessageTest("Start Downloading Install Pack. Path = " + path);

        string installPackTempSavePath = m_installPackSavePath + ".temp";
        string dir = Path.GetDirectoryName(installPackTempSavePath);

        if (Directory.Exists(dir) == false)
        {
            Directory.CreateDirectory(dir);
        }
        // m_flagState is passed so that quitting can stop the transfer.
        using (HttpDownloadForUnityEx hdu = new HttpDownloadForUnityEx(path, installPackTempSavePath, -1, false, true, m_flagState))
        {
            hdu.Log = false;
            yield return hdu.Download(true);

            string totalUnit = "";
            float totalSize = 0f;
            float progress = 0;
            long doneSize = 0;
            while (hdu.Completed == false)
            {
                // The unit is chosen once, when the total is first known: over 1024 bytes becomes
                // KB and over 1024 KB becomes MB, so 5,242,880 bytes shows as 5.00 MB.
                if (totalUnit.Equals("") && hdu.TotalSize > 0)
                {
                    totalUnit = "B";
                    totalSize = hdu.TotalSize;
                    if (totalSize > 1024)
                    {
                        totalUnit = "KB";
                        totalSize /= 1024.0f;
                    }
                    if (totalSize > 1024)
                    {
                        totalUnit = "MB";
                        totalSize /= 1024.0f;
                    }
                }

                doneSize = hdu.DoneSize;
                // Until the server reports a total size, the done size and progress are shown as
                // zero.
                if (hdu.TotalSize > 0)
                {
                    progress = (float)hdu.DoneSize / hdu.TotalSize;
                }
                else
                {
                    doneSize = 0;
                }
                
                ShowLoadApkUIProgress(
                    doneSize
                    , progress
                    , totalSize
                    , totalUnit);

                yield return null;
            }
            hdu.Dispose();
            if (hdu.Result)
            {
                File.Move(installPackTempSavePath, m_installPackSavePath);
                SetState(eLoadingUpdateState.InstallPack);
            }
            else
            {
                CheckNetworkCallback = ContinueLoadInstallPack;
                SetState(eLoadingUpdateState.CheckNetwork);
            }

            string result = hdu.Result ? "Success" : "Fail";
            DebugMessageTest("Install Pack Downloading " + result + ". Path = " + path);
        }
    }

    /// <summary>
    /// Starts one WWW request per m_scriptsPath entry, using the URL from GetPath; entries for
    /// which GetPath returns empty are logged and skipped.
    /// </summary>
    private void StartLoading()
    {
        string path = "";
        for (int i = 0; i < m_scriptCount; ++i)
        {
            path = GetPath(m_scriptsPath[i], m_extension);

            if (string.IsNullOrEmpty(path) == false)
            {
                WWW www = new WWW(path);

                ScriptInfo info = new ScriptInfo(www, m_scriptsPath[i]);
                m_scriptsLoadList.Add(info);
            }
            else
            {
                LogForThread.Log("LoadingScript Start can not find file " + m_scriptsPath[i] + m_extension);
            }
        }
    }

    /// <summary>
    /// Final checks before loading scripts. If the remote game version is below the local one and
    /// the remote file does not allow higher entry, only the dialog from
    /// ShowMessageBoxWaitCDNSynchronize is shown. Otherwise the asset manager checks assets, and
    /// forced updates are run before the script states that Init also uses.
    /// </summary>
    private void EnterGame(object pram)
    {
        if (m_versionLocal != null && m_remoteVersionPath != null)
        {
            var localGameVersion = m_versionLocal.GetGameVersion();
            var remoteGameVersion = m_versionRemote.GetGameVersion();

            if (remoteGameVersion.Compare(localGameVersion) < 0)
            {
                if (m_versionRemote.GetHighEnter() == false)
                {
                    ShowMessageBoxWaitCDNSynchronize();
                    return;
                }
            }
            var remoteHighGameVersion = m_versionRemote.GetHighVersion();
            var high = remoteHighGameVersion.Compare(localGameVersion);
            
            DebugMessageTest("m_assetManager.CheckAssets()");
            m_assetManager.ResetDecode(m_versionRemote, m_versionLocal);
            // A local version above the remote high version turns asset loading off: high 1.2
            // against local 1.3 compares negative, so m_canLoadAsset becomes false.
            m_canLoadAsset = high >= 0 ? m_canLoadAsset : false;
            m_assetManager.CanLoadAsset = m_canLoadAsset;
            m_assetManager.CheckAssets();
            if (m_assetManager.HasForceUpdate())
            {
                DebugMessageTest("m_assetManager.HasForceUpdate");
                SetState(eLoadingUpdateState.ReloadAssetFormAssetManager);
                return;
            }

            DebugMessageTest("Start load script");
            if (Application.platform == RuntimePlatform.Android ||
                Application.platform == RuntimePlatform.WindowsEditor)
            {
                SetState(eLoadingUpdateState.InitStartLoading);
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer ||
                     Application.platform == RuntimePlatform.OSXEditor)
            {
                SetState(eLoadingUpdateState.Completed);
            }
        }
        else
        {
            if (m_versionLocal == null)
            {
                DebugMessageTest("m_versionLocal = null");
            }
            else
            {
                DebugMessageTest("m_remoteVersionPath = null");
            }
        }
    }

    /// <summary>
    /// Merges one version container into another. The game version, the asset version (when
    /// present), the copy-done flag and all pack versions go into the target. Forced-update packs
    /// that only the target has are removed. They are collected first, because a dictionary cannot
    /// change while it is being enumerated.
    /// </summary>
    private void CopyPackVersionTo(TextVersionContainerEx from, TextVersionContainerEx to)
    {
        to.SetGameVersion(from.GetGameVersion());
        StringVersionEx sv = from.GetAssetVersion();
        if (sv != null)
        {
            to.SetAssetVersion(sv.version);
        }
        to.SetCopyDone(true);
        Dictionary<string, PackVersionEx> dicFromPacks = from.Versions;
        if (dicFromPacks.Count > 0)
        {
            List<string> removal = new List<string>();
            foreach (var pair in dicFromPacks)
            {
                if (to.HasPackVersion(pair.Key))
                {
                    to.SetPackVersion(pair.Key, pair.Value.intVersion);
                }
                else
                {
                    to.AddPackVersion(pair.Value);
                }
            }
            var dicTo = to.Versions;
            foreach (var pair in dicTo)
            {
                if (pair.Key.Contains(ADD_PACK_NAME) && !dicFromPacks.ContainsKey(pair.Key))
                {
                    removal.Add(pair.Key);
                }
            }
            for (int i = 0, max = removal.Count; i < max; ++i)
            {
                to.RemovePackVersion(removal[i]);
            }
            removal.Clear();
            removal = null;
        }

        dicFromPacks = null;
    }

    /// <summary>
    /// Checks only the first pending request per call, because the loop ends after one pass.
    /// Successes are stored in m_scripts, and both successes and failures are released and removed.
    /// It returns true only when this call removes the last pending entry.
    /// </summary>
    private bool ForUpdate()
    {
        bool allLoaded = false;
        if (m_scriptsLoadList.Count > 0)
        {
            int count = m_scriptsLoadList.Count;
            for (int i = 0; i < count; ++i)
            {
                bool remove = false;
                eLoadCompletedType type = CheckLoad(m_scriptsLoadList[i]);
                if (type == eLoadCompletedType.Success)
                {
                    // Dictionary.Add throws on a repeated key, so m_scriptsPath entries must be
                    // unique.
                    m_scripts.Add(m_scriptsLoadList[i].path, m_scriptsLoadList[i].script);
                    remove = true;
                }
                else if (type == eLoadCompletedType.Fail)
                {
                    remove = true;
                }
                if (remove)
                {
                    m_scriptsLoadList[i].Release();
                    m_scriptsLoadList.RemoveAt(i);
                    --i;
                    --count;
                }
                break;
            }
            allLoaded = count == 0;
        }
        return allLoaded;
    }

    /// <summary>
    /// Android and the Windows editor add types from the loaded assembly; iOS and the macOS editor
    /// add components by type name. On every path, the other components are skipped unless both
    /// name arrays exist and have equal length.
    /// </summary>
    private void Completed()
    {
        if (Application.platform == RuntimePlatform.Android ||
            Application.platform == RuntimePlatform.WindowsEditor)
        {
            CreateMain(m_mainScriptPath, m_mainName);
            CreateAllOther();
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer ||
                 Application.platform == RuntimePlatform.OSXEditor)
        {
            gameObject.AddComponent(m_mainName);
            SendMessageToMain();
            if (m_gameobjectName == null || m_otherName == null)
                return;
            if (m_gameobjectName.Length != m_otherName.Length)
                return;

            for (int i = 0, max = m_otherName.Length; i < max; ++i)
            {
                GameObject go = GameObject.Find(m_gameobjectName[i]);
                if (go == null)
                {
                    go = new GameObject(m_gameobjectName[i]);
                }
                go.AddComponent(m_otherName[i]);
            }
        }
    }

    /// <summary>
    /// Works out the forced-update total and its unit once, storing them in m_fTotalSize and m_unit
    /// for ShowForceUpdateUIProgress, then queues the forced packs and starts loading with
    /// LoadForceUpdateCompleted as the callback.
    /// </summary>
    private void LoadForceUpdateAsset()
    {
        if (m_assetManager != null)
        {
            m_assetManager.WindUpAnAccount();
            m_unit = "B";
            m_fTotalSize = m_assetManager.ProgressFoeceUpdateTotalSize;
            if (m_fTotalSize > 1024)
            {
                m_unit = "KB";
                m_fTotalSize /= 1024;
            }
            if (m_fTotalSize > 1024)
            {
                m_unit = "MB";
                m_fTotalSize /= 1024;
            }
            m_assetManager.EnqueueFoeceUpdateAssetPackList();
            m_assetManager.LoadAssets(LoadForceUpdateCompleted);
        }
        else
        {
            LogForThread.Log("LoadingScript LoadForceUpdateAsset is null");
            SetState(eLoadingUpdateState.None);
        }
    }

    /// <summary>
    /// The parameter must be a boxed bool. The next state goes through the callback queue, so
    /// Update applies it. Success chooses the platform's script state and records the local
    /// version; failure waits for the network and then retries the forced download.
    /// </summary>
    private void LoadForceUpdateCompleted(object parm)
    {
        bool result = (bool)parm;
        if (result)
        {
            if (Application.platform == RuntimePlatform.Android ||
                 Application.platform == RuntimePlatform.WindowsEditor)
            {
                AddUpdateAssetsCallback(new DownloadCallbackContainer(SetState, eLoadingUpdateState.InitStartLoading));
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer ||
                     Application.platform == RuntimePlatform.OSXEditor)
            {
                AddUpdateAssetsCallback(new DownloadCallbackContainer(SetState, eLoadingUpdateState.Completed));
            }

            if (m_assetManager != null)
            {
                m_assetManager.SetLocalVersion();
            }
        }
        else
        {
            CheckNetworkCallback = ContinueLoadFromAssetManager;
            AddUpdateAssetsCallback(new DownloadCallbackContainer(SetState, eLoadingUpdateState.CheckNetwork));
        }
    }

    private void ContinueLoadFromAssetManager(object parm)
    {
        SetState(eLoadingUpdateState.ReloadAssetFormAssetManager);
    }

    private void ContinueLoadDecode(object parm)
    {
        SetState(eLoadingUpdateState.StartLoadVersion);
    }

    private void ContinueLoadInstallPack(object parm)
    {
        SetState(eLoadingUpdateState.DownloadInstallPack);
    }

    /// <summary>
    /// Passes the downloaded package path to UpdateApk.installApk.
    /// </summary>
    private void InstallPack()
    {
        m_uiAndroidManager.installApk(m_installPackSavePath);
    }

    /// <summary>
    /// Writes a finished response to fileName, creating the folder first. It returns an empty
    /// string on success or when the request is unfinished (nothing is written then), and the error
    /// text on failure.
    /// </summary>
    private string WWWToLocal(WWW www, string fileName)
    {
        string returnValue = string.Empty;
        if (www.isDone)
        {
            if (string.IsNullOrEmpty(www.error))
            {
                string path = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                byte[] bytes = www.bytes;
                FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                file.Write(bytes, 0, bytes.Length);
                file.Flush();
                file.Dispose();
                file.Close();
                file = null;
                // A bundle created from the response is unloaded with its objects once the bytes
                // are on disk.
                if (www.assetBundle != null)
                {
                    www.assetBundle.Unload(true);
                }
            }
            else
            {
                LogForThread.Log(www.error + "\r\n" + www.url);
                returnValue = www.error;
            }
        }
        www = null;
        fileName = null;
        return returnValue;
    }

    /// <summary>
    /// Copies the response bytes into a new array so the stream does not depend on the request; it
    /// returns null for an unfinished or failed request.
    /// </summary>
    private Stream WWWToStream(WWW www)
    {
        if (www.isDone)
        {
            if (string.IsNullOrEmpty(www.error))
            {
                byte[] copy = new byte[www.bytes.Length];
                www.bytes.CopyTo(copy, 0);
                MemoryStream ms = new MemoryStream(copy);
                if (www.assetBundle != null)
                {
                    www.assetBundle.Unload(true);
                }
                return ms;
            }
            else
            {
                LogForThread.Log(www.error + "\r\n" + www.url);
            }
        }
        return null;
    }

    /// <summary>
    /// Ignored when UseUpdateAsset is off or the container is null; otherwise the state switches to
    /// ReceiveMassage so Update drains the queue.
    /// </summary>
    private void AddUpdateAssetsCallback(DownloadCallbackContainer callback)
    {
        if (UseUpdateAsset == false || callback == null)
        {
            return;
        }
        SetState(eLoadingUpdateState.ReceiveMassage);
        m_downLoadCompletedCallbackQueue.Enqueue(callback);
    }

    private void QuitApplication(object parm)
    {
        Application.Quit();
    }

    /// <summary>
    /// Network dialog with texts 4, 5 and 7; any open dialog is closed first so it can be rebuilt.
    /// </summary>
    private void ShowMessageBox(UpdateAssetsCallback cancel, object cancelParm
        , UpdateAssetsCallback ok, object okParm)
    {
        if (m_uiMessageBob.IsOpen)
        {
            m_uiMessageBob.Close();
        }
        m_uiMessageBob.setFrameText(GetText(4), GetText(5), GetText(7));
        m_uiMessageBob.setCallBack(cancel, cancelParm, ok, okParm);
        m_uiMessageBob.Open();
        DebugMessageTest("Show MessageBox Cancel = " + (cancel == null ? "NULL" : cancel.Method.Name) + "      Ok = " + (ok == null ? "NULL" : ok.Method.Name));
    }

    private void ShowMessageBoxHint()
    {
        m_uiMessageBob.setFrameText(GetText(4), GetText(8));
        m_uiMessageBob.setCallBack(null, null);
        m_uiMessageBob.Open();
        DebugMessageTest("Show ShowMessageBoxHint");
    }

    /// <summary>
    /// Cancel enters the game with the current files, and ok starts the install package download.
    /// </summary>
    private void ShowMessageVersionTooOld(string version)
    {
        m_uiMessageBob.setFrameText(GetText(11) + version, GetText(6), GetText(9));
        m_uiMessageBob.setCallBack(SetState, eLoadingUpdateState.EnterGame, SetState, eLoadingUpdateState.DownloadInstallPack);
        m_uiMessageBob.Open();
        DebugMessageTest("Show ShowMessageLoadApk");
    }

    private void ShowMessageBoxWaitCDNSynchronize()
    {
        m_uiMessageBob.setFrameText(GetText(12), GetText(10));
        m_uiMessageBob.setCallBack(QuitApplication, null);
        m_uiMessageBob.Open();
        DebugMessageTest("Show ShowMessageBoxWaitCDNSynchronize");
    }

    private void ShowUIText(string text)
    {
        if (m_uiManager != null)
        {
            m_uiManager.SetText(text);
        }
    }

    private void ShowUIProgress(float progress)
    {
        if (m_uiManager != null)
        {
            m_uiManager.SetUpdateProgress(progress);
        }
    }

    /// <summary>
    /// compressPercent is multiplied by 50, so 0.5 shows as 25.00 %; the bar follows doneSize /
    /// totalSize, and the total shown in the text comes from m_fTotalSize and m_unit.
    /// </summary>
    private void ShowForceUpdateUIProgress(float compressPercent, long doneSize, long totalSize)
    {

        string doneUnit = "B";
        float doneSizeB = doneSize;
        if (doneSizeB > 1024)
        {
            doneUnit = "KB";
            doneSizeB /= 1024;
        }
        if (doneSizeB > 1024)
        {
            doneUnit = "MB";
            doneSizeB /= 1024;
        }
        compressPercent *= 50;
        this.ShowUIProgress((float)doneSize / totalSize);
        this.ShowUIText(GetText(13) + doneSizeB.ToString("f2") + doneUnit + " / " + m_fTotalSize.ToString("f2") + m_unit + GetText(14) + compressPercent.ToString("f2") + " %");
    }

    /// <summary>
    /// Bar and text use the same ratio: 5 of 20 files gives 0.25 and "5 / 20".
    /// </summary>
    private void ShowCopyFileUIProgress(int index, int totalSize)
    {
        this.ShowUIProgress((float)index / totalSize);
        this.ShowUIText(GetText(15) + index.ToString() + " / " + totalSize.ToString() + GetText(16));
    }

    private void ShowLoadApkUIProgress(long doneSize, float progress, float totalSize, string totalUnit)
    {
        string doneUnit = "B";
        float doneSizeB = doneSize;
        if (doneSizeB > 1024)
        {
            doneUnit = "KB";
            doneSizeB /= 1024;
        }
        if (doneSizeB > 1024)
        {
            doneUnit = "MB";
            doneSizeB /= 1024;
        }

        this.ShowUIProgress(progress);
        this.ShowUIText(GetText(17) + doneSizeB.ToString("f2") + doneUnit + " / " + totalSize.ToString("f2") + totalUnit + GetText(18));
    }

    /// <summary>
    /// Closing m_flagState ends copy loops and the flagged download; the coroutines are stopped by
    /// name only when the state is None, which is the state while they run.
    /// </summary>
    void OnApplicationQuit()
    {
        m_flagState.Close();
        if (m_state == eLoadingUpdateState.None)
        {
            StopCoroutine("LoadVersion");
            StopCoroutine("DownloadInstallPack");
        }

        if (m_assetManager != null)
        {
            m_assetManager.Release(true);
        }
    }

    public void DebugMessageTest(string message)
    {
        Debug.Log(message);
    }

    /// <summary>
    /// Only upper indices are clamped: 60 reads entry 49.
    /// </summary>
    private string GetText(int index)
    {
        if (index >= m_maxTextCount)
        {
            index = m_maxTextCount - 1;
        }
        return m_text.TextsList[index];
    }

    /// <summary>
    /// One pending script bundle request, its retry count and the assembly it produced.
    /// </summary>
    class ScriptInfo
    {
        public string path;
        public int failCount;
        public WWW www;
        public Assembly script;

        public ScriptInfo(WWW w, string p)
        {
            www = w;
            path = p;
            failCount = 0;
        }

        /// <summary>
        /// Unload(false) frees the bundle but keeps objects already loaded from it.
        /// </summary>
        public void Release()
        {
            path = string.Empty;
            failCount = 0;
            if (www != null)
            {
                if (www.assetBundle != null)
                {
                    www.assetBundle.Unload(false);
                }
                www.Dispose();
            }
            script = null;
        }
    }

    /// <summary>
    /// ForUpdate removes an entry for Fail or Success and keeps it for Loading or Reload.
    /// </summary>
    enum eLoadCompletedType
    {
        Loading,
        Fail,
        Reload,
        Success,
    }

    /// <summary>
    /// Update has no action for None or Dissimilarity.
    /// </summary>
    enum eLoadingUpdateState
    {
        None,
        InitStartLoading,
        Update,
        Completed,
        ReloadAssetFormAssetManager,
        ReceiveMassage,
        Dissimilarity,
        StartLoadVersion,
        CheckNetwork,
        ShowProgress,
        DownloadInstallPack,
        InstallPack,
        EnterGame,
    }

    /// <summary>
    /// An error restarts the request and raises failCount until m_failCount is reached, then
    /// reports Fail. On success it loads from the bundle the TextAsset named after the path's file
    /// name without extension, so "Scripts/Game" loads "Game". Its bytes go through EncryptBytes
    /// before Assembly.Load runs once per entry.
    /// </summary>
    eLoadCompletedType CheckLoad(ScriptInfo info)
    {
        if (info.www.isDone)
        {
            if (info.www.error != null)
            {
                if (info.failCount >= m_failCount)
                {
                    LogForThread.Log(info.www.error + "  LoadScript false = " + info.path);
                    return eLoadCompletedType.Fail;
                }
                else
                {
                    string url = info.www.url;
                    info.www.Dispose();
                    info.www = new WWW(url);
                    ++info.failCount;
                    return eLoadCompletedType.Reload;
                }
            }
            else
            {
                string name = Path.GetFileNameWithoutExtension(info.path);
                TextAsset t = info.www.assetBundle.Load(name, typeof(TextAsset)) as TextAsset;
                var bytes = t.bytes;

                EncryptBytes(bytes);

                if (info.script == null)
                {
                    info.script = Assembly.Load(bytes);
                }
                return eLoadCompletedType.Success;
            }
        }
        return eLoadCompletedType.Loading;
    }

    /// <summary>
    /// Looks up the assembly stored under path, adds the type with the given full name to this
    /// object, then broadcasts the start info; each missing piece is logged instead.
    /// </summary>
    void CreateMain(string path, string name)
    {
        if (m_scripts.ContainsKey(path))
        {
            Assembly script = m_scripts[path];
            if (script != null)
            {
                Type type = script.GetType(name);
                if (type != null)
                {
                    gameObject.AddComponent(type);
                    SendMessageToMain();
                }
                else
                {
                    Debug.LogError("LoadingScript CreateMain can not find mainscript name : " + name);
                }
            }
            else
            {
                Debug.LogError("LoadingScript CreateMain Assembly is null : " + path);
            }
        }
        else
        {
            Debug.LogError("LoadingScript CreateMain can not find mainscript path : " + path);
        }
    }

    /// <summary>
    /// Every other type is taken from the assembly at m_mainScriptPath.
    /// </summary>
    void CreateAllOther()
    {
        if (m_gameobjectName == null || m_otherName == null)
            return;
        if (m_gameobjectName.Length != m_otherName.Length)
            return;

        for (int i = 0, max = m_otherName.Length; i < max; ++i)
        {
            CreateOther(m_gameobjectName[i], m_mainScriptPath, m_otherName[i]);
        }
    }

    /// <summary>
    /// Reuses the scene object with the given name, or creates one, and adds the named type from
    /// the assembly stored under path.
    /// </summary>
    void CreateOther(string gameobjectName, string path, string name)
    {
        if (m_scripts.ContainsKey(path))
        {
            Assembly script = m_scripts[path];
            if (script != null)
            {
                Type type = script.GetType(name);
                if (type != null)
                {
                    GameObject go = GameObject.Find(gameobjectName);
                    if (go == null)
                    {
                        go = new GameObject(gameobjectName);
                    }
                    go.AddComponent(type);
                }
                else
                {
                    Debug.LogError("LoadingScript CreateOther can not find mainscript name : " + name);
                }
            }
            else
            {
                Debug.LogError("LoadingScript CreateOther Assembly is null : " + path);
            }
        }
        else
        {
            Debug.LogError("LoadingScript CreateOther can not find mainscript path : " + path);
        }
    }

    /// <summary>
    /// Swaps bytes 1..n with bytes length-1..length-n, where n is m_encryptIndex, leaving byte 0 in
    /// place; with n 8 and length 100, byte 1 swaps with byte 99 and byte 8 with byte 92. The swap
    /// is its own inverse, and data of 16 bytes or fewer is left unchanged.
    /// </summary>
    private void EncryptBytes(byte[] bytes)
    {
        int length = bytes.Length;
        if (length <= m_encryptIndex * 2)
            return;

        for (int i = 1; i <= m_encryptIndex; ++i)
        {
            byte b = bytes[length - i];
            bytes[length - i] = bytes[i];
            bytes[i] = b;
        }
    }

    /// <summary>
    /// Seven fields are joined by "$" in a fixed order, with bools written as "True" or "False";
    /// RequireReceiver makes Unity log an error when no component handles InitStartInfo.
    /// </summary>
    private void SendMessageToMain()
    {
        string strParm = PlatformType + "$" + UseSDK + "$" + UseUpdateAsset + "$" + UseShield + "$" + OpenPay + "$" + SVersion + "$" + UseOldServerList;
        BroadcastMessage("InitStartInfo", strParm, SendMessageOptions.RequireReceiver);
    }

    private void SetWait(bool wait)
    {
        if (wait)
        {
            m_waitTime = 0;
        }
        else
        {
            m_waitTime = m_checkWaitTime;
        }
    }

    /// <summary>
    /// Adds frame time until m_checkWaitTime is reached, so at 60 frames per second a 3 second wait
    /// lasts about 180 calls.
    /// </summary>
    private bool EndWait()
    {
        if (m_waitTime >= m_checkWaitTime)
        {
            return true;
        }
        m_waitTime += Time.deltaTime;
        return false;
    }

    private bool NetWorkIsEnable()
    {
        return Application.internetReachability != NetworkReachability.NotReachable;
    }

    /// <summary>
    /// Lets SetState serve as a dialog or queue callback; the parameter must be a boxed
    /// eLoadingUpdateState.
    /// </summary>
    private void SetState(object parm)
    {
        SetState((eLoadingUpdateState)parm);
    }

    private void SetState(eLoadingUpdateState state)
    {
        m_state = state;
    }

    private string GetPath(string path, string extension)
    {
        string returnValue = string.Empty;
        if (Application.platform == RuntimePlatform.Android ||
            Application.platform == RuntimePlatform.WindowsEditor)
        {
            returnValue = Application.persistentDataPath + "/" + path + extension;
            if (UseUpdateAsset && File.Exists(returnValue))
            {
                returnValue = "file:///" + returnValue;
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                returnValue = "file://" + Application.streamingAssetsPath + "/" + path + extension;
            }
            else
            {
                returnValue = Application.streamingAssetsPath + "/" + path + extension;
            }
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer ||
                 Application.platform == RuntimePlatform.OSXEditor)
        {
            returnValue = Application.persistentDataPath + "/" + path + extension;
            if (UseUpdateAsset && File.Exists(returnValue))
            {
                returnValue = "file://" + returnValue;
            }
            else
            {
                returnValue = "file://" + Application.streamingAssetsPath + "/" + path + extension;
            }
            returnValue = Uri.EscapeUriString(returnValue);
        }
        return returnValue;
    }

    /// <summary>
    /// -1 when no local version file was found, 0 while it is located, 1 during the remote
    /// download, 2 afterwards.
    /// </summary>
    private int m_loadVersionStep = 0;
    private float m_hintTime = 0f;

    /// <summary>
    /// Closed on quit; copy loops and the install package download check it to stop.
    /// </summary>
    private FlagState m_flagState;
    private eLoadingUpdateState m_state = eLoadingUpdateState.None;
    private TextVersionContainerEx m_versionRemote = null;
    private TextVersionContainerEx m_versionLocal = null;

    private AssetPackManagerEx m_assetManager = null;
    private SplashController m_splashManager = null;

    private LoadingAsset m_uiManager = null;
    private LoadMsg m_uiMessageBob = null;
    private UpdateApk m_uiAndroidManager = null;

    private bool m_canLoadAsset = false;
    private bool m_apkTooOld = false;

    /// <summary>
    /// Single callback that the CheckNetwork state runs once the device is reachable; each failing
    /// step replaces it with its own retry.
    /// </summary>
    private UpdateAssetsCallback CheckNetworkCallback;

    /// <summary>
    /// True while LoadVersion runs, so StartLoadVersion cannot start it twice.
    /// </summary>
    private bool m_inCoroutineFunction = false;



    /// <summary>
    /// Loaded assemblies keyed by their m_scriptsPath entry.
    /// </summary>
    private Dictionary<string, Assembly> m_scripts;
    private List<ScriptInfo> m_scriptsLoadList;
    private int m_scriptCount = 0;

    /// <summary>
    /// Language index; a saved "LanguageIndex" preference replaces it in Awake.
    /// </summary>
    public int StateType = 0;
    /// <summary>
    /// Put into install package names and sent first by SendMessageToMain.
    /// </summary>
    public int PlatformType = 0;
    public bool UseSDK = false;
    public bool UseUpdateAsset = true;
    public bool UseShield = false;
    public bool OpenPay = false;
    public bool UseOldServerList = false;
    /// <summary>
    /// When non-empty, inserted into the remote install package file name.
    /// </summary>
    public string Coop_ID = string.Empty;
    public string Url = string.Empty;
    public string Url_INI_Path = string.Empty;
    public string Url_APK_Direct = string.Empty;

    /// <summary>
    /// Maximum number of copy requests CopySource keeps in flight.
    /// </summary>
    public int m_copyCountOneTime = 20;

    private string m_innerPath;
    private string m_externalPath;
    private string m_innerVersionDecodePath;
    private string m_externalVersionDecodePath;
    private string m_remoteVersionPath;
    private string m_installPackSavePath;

    private string m_installPackName;

    /// <summary>
    /// Forced-update total size in m_unit, set once in LoadForceUpdateAsset.
    /// </summary>
    private float m_fTotalSize;
    private string m_unit;

    /// <summary>
    /// Localized strings read through GetText, padded in Awake to m_maxTextCount entries.
    /// </summary>
    private StateScriptable m_text;
}
