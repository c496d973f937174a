/*
 * Runs an incremental asset-pack update by comparing a server version container with a local one
 * and creating one download task for each pack that is new, newer or forced. The tasks are then
 * sorted into a download queue. A background thread works through that queue: for each pack it
 * downloads, unpacks, and copies the pack's metadata into the local container, saving after every
 * pack. The worker thread writes sizes and the current file name into a shared UpdateProgress
 * object, which the public properties read. The expected call order is: set CanLoadAsset, call
 * CheckAssets to build tasks, fill the queue with one of the Enqueue or GetSection methods, then
 * call LoadAssets. Release or DeletedAllFile tears everything down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;



public class AssetPackManagerEx
{
    #region Values

    /// <summary>
    /// Sum of TotalSize over every FoeceUpdate task added by CheckAssets. It only grows until
    /// ResetDecode replaces _progress with a fresh object.
    /// </summary>
    public long ProgressFoeceUpdateTotalSize
    {
        get { return _progress.totalSizeFoeceUpdate; }
    }
    /// <summary>
    /// Recomputed only when WindUpAnAccount runs, so between calls it reports the last computed
    /// sum.
    /// </summary>
    public long ProgressFoeceUpdateDoneSize
    {
        get { return _progress.doneSizeFoeceUpdate; } //原来是只取当前下载的文件由于服务器返回响应慢大文件包反而不变，有玩家反映下载到最后不动了感觉是死了。
    }

    /// <summary>
    /// Remaining force-update bytes. For example, a total of 500 with 200 done gives 300. It is
    /// only as current as the last WindUpAnAccount call.
    /// </summary>
    public long ProgressFoeceUpdateUnloadSize
    {
        get { return _progress.totalSizeFoeceUpdate - _progress.doneSizeFoeceUpdate; }
    }

    /// <summary>
    /// Covers every task that CheckAssets added, whatever its type.
    /// </summary>
    public long ProgressTotalSize
    {
        get { return _progress.totalSize; }
    }
    public long ProgressDoneSize
    {
        get { return _progress.doneSize; } //原来是只取当前下载的文件由于服务器返回响应慢大文件包反而不变，有玩家反映下载到最后不动了感觉是死了。
    }

    /// <summary>
    /// Total minus done over all task types. It depends on WindUpAnAccount having refreshed
    /// doneSize.
    /// </summary>
    public long ProgressUnloadSize
    {
        get { return _progress.totalSize - _progress.doneSize; }
    }

    public string ProgressCurrentFileName
    {
        get { return _progress.currentFilename; }
    }

    public int PackCount
    {
        // Returns 0 when the task dictionary has not been created.
        get { return (_packTasks == null) ? (0) : (_packTasks.Count); }
    }

    public TextVersionContainerEx XmlLocalVersion
    {
        get { return _xmlLocalVersion; }
    }

    public TextVersionContainerEx XmlServerVersion
    {
        get { return _xmlServerVersion; }
    }

    public long ProgressSectionUnloadSize
    {
        // Holds the bytes still to fetch for the current queue, computed as TotalSize minus
        // DownloadSize for each queued task when an enqueue method runs. Nothing in this class
        // lowers it while downloads progress.
        get { return _progress.doneSectionSize; }
    }

    public float ProgressCheck
    {
        get { return _progress.checkProgress; }
    }

    /// <summary>
    /// Gate for almost every public method. The bool defaults to false, so until it is set true
    /// most calls return at once, and LoadAssets reports success through its callback without
    /// starting a thread.
    /// </summary>
    public bool CanLoadAsset
    {
        get { return (m_canLoadAsset); }
        set { m_canLoadAsset = value; }
    }

    public float CompressProgress
    {
        // Written through the out parameter of CompressFile on the worker thread, and reset to 0
        // before each pack starts.
        get { return _progress.compressProgress; }
    }

    // 如果文件已存在说明是热更中断后重新下载，那么就忽略掉，防止覆盖配置文件
    private List<string> m_ignoreList = new List<string>();
    #endregion

    #region Constructor
    /// <summary>
    /// Packs are stored under persistentDataPath. Each remote address is built as trimmed url +
    /// "/Assets/&lt;platformType&gt;/&lt;pack&gt;.pack"; for example, platformType 2 gives the
    /// remote folder "Assets/2".
    /// </summary>
    public AssetPackManagerEx(int platformType, TextVersionContainerEx remote, TextVersionContainerEx local, string url)
    {
        _externalAssetPackPath = Application.persistentDataPath;
        if (Application.platform == RuntimePlatform.WindowsEditor)
        {
            _internalAssetPackPath = "file://" + Application.streamingAssetsPath;
        }
        else
        {
            _internalAssetPackPath = Application.streamingAssetsPath;
        }

        if (!(string.IsNullOrEmpty(url)))
        {
            // Strips a single trailing slash so the "/" joins in CheckAssets do not double it.
            // Only one is removed: "base//" becomes "base/".
            if ('/' == url[url.Length - 1])
            {
                url = url.Remove(url.Length - 1);
            }
        }

        _remoteAssetPackPath = "Assets" + "/" + platformType.ToString();
        // CheckAssets builds every download address from this object's HttpAddress.
        _platformNetworkCredential = new MyNetworkCredential(Application.platform, url);

        // Shared by all tasks. Each task takes its Timeout from here, and Release sets ForceStop
        // on it.
        _threadInfo = new DownloadInfo();

        _progress = new UpdateProgress();

        // _packTasks holds every pack needing work, keyed by pack name. _packTasksDownload is the
        // subset the worker thread walks, refilled by the enqueue methods.
        _packTasks = new Dictionary<string, AssetPackDownloadTaskEx>();
        _packTasksDownload = new Dictionary<string, AssetPackDownloadTaskEx>();

        _xmlServerVersion = remote;
        _xmlLocalVersion = local;
    }
    /// <summary>
    /// Swaps both containers and starts a new progress object, so every size total drops to zero.
    /// _packTasks is kept, so a later CheckAssets skips names already present and does not add
    /// their sizes to the new totals.
    /// </summary>
    public void ResetDecode(TextVersionContainerEx remote, TextVersionContainerEx local)
    {
        _xmlServerVersion = remote;
        _xmlLocalVersion = local;
        _progress = new UpdateProgress();
    }

    public void RegistSetPackVersion(UpdateAssetsCallback eventFunction)
    {
        // When loading is disabled the handler is called once with null and not stored. Otherwise
        // it is stored and called with null each time SetAssetsVersion saves a pack version.
        if (!(m_canLoadAsset))
        {
            if (eventFunction != null)
            {
                eventFunction(null);
            }
            return;
        }
        m_eventSetPackVersion = eventFunction;
    }
    #endregion

    /// <summary>
    /// Creates one task for each server pack that is not yet in _packTasks and that
    /// ContrastVersionNeedUpdate says needs work, adding its size to the totals for its type. Names
    /// already present are skipped, so calling this again does not double-count. It returns false
    /// only when an exception escapes; tasks added before the exception remain.
    /// </summary>
    public bool CheckAssets()
    {
        if (!(m_canLoadAsset)) return true;
        try
        {
            string packName = "";

            Dictionary<string, PackVersionEx> versions = _xmlServerVersion.Versions;
            foreach (KeyValuePair<string, PackVersionEx> kvp in versions) // Loop through List with foreach
            {
                packName = kvp.Key;

                // Starts as New. ContrastVersionNeedUpdate changes it only when it returns true,
                // and the forced-name check below may override that.
                eAssetTaskType type = eAssetTaskType.New;
                if (!_packTasks.ContainsKey(packName))
                {
                    if (ContrastVersionNeedUpdate(packName, ref type))
                    {
                        string md5 = kvp.Value.md5Code;

                        // For pack "resources_3" this is "<persistentDataPath>/resources_3.pack".
                        string pathLoading = _externalAssetPackPath + "/" + packName + ".pack";

                        string address = _platformNetworkCredential.HttpAddress + "/" + _remoteAssetPackPath + "/" + packName + ".pack";

                        // Turns any backslashes from the base address into URL slashes.
                        address = address.Replace('\\', '/');

                        AssetInfoStruct struc = new AssetInfoStruct(packName, md5, _externalAssetPackPath, pathLoading, address, kvp.Value.packSize, kvp.Value.decodeSize);

                        _curTask = new AssetPackDownloadTaskEx(_threadInfo.Timeout, struc);

                        // Any name containing ADD_PACK_NAME, such as "resources_forceupdate2", or
                        // equal to SCRIPT_SOURCE is forced whatever the comparison chose.
                        // FIRST_PACK is forced only when ContrastVersionNeedUpdate found it
                        // missing locally.
                        type = (packName.Contains(ADD_PACK_NAME) || packName.Equals(SCRIPT_SOURCE)) ? eAssetTaskType.FoeceUpdate : type;
                        _curTask.TaskType = type;

                        _packTasks.Add(packName, _curTask);

                        // The grand total grows for every task. The else branch sends every type
                        // other than New and Update to the force total.
                        _progress.totalSize += _curTask.TotalSize;

                        if (type == eAssetTaskType.New)
                        {
                            _progress.totalSizeNew += _curTask.TotalSize;
                        }
                        else if (type == eAssetTaskType.Update)
                        {
                            _progress.totalSizeMD5 += _curTask.TotalSize;
                        }
                        else
                        {
                            _progress.totalSizeFoeceUpdate += _curTask.TotalSize;
                        }
                    }
                    else if (packName.Contains(ADD_PACK_NAME) || packName.Equals(SCRIPT_SOURCE))
                    {
                        // A forced pack that is already current still has files listed in its .ini
                        // beside the pack in the external path. Those names go into m_ignoreList.
                        // If the .ini is missing, this is only logged.
                        string iniPath = _externalAssetPackPath + "/" + packName + ".ini";
                        if (File.Exists(iniPath))
                        {
                            TextConfigContainerEx xmlConfig = new TextConfigContainerEx(iniPath);

                            foreach (KeyValuePair<string, TextLineEx> kvp1 in xmlConfig.FileList) // Loop through List with foreach
                            {
                                // Checked first so the ignore list holds each name once.
                                if (!m_ignoreList.Contains(kvp1.Key))
                                {
                                    m_ignoreList.Add(kvp1.Key);
                                }
                            }
                        }
                        else
                        {
                            LogForThread.Log("AssetPackManagerEx CheckAssets Enqueue Ignore list fail. Can not find Deocde path = " + iniPath);
                        }
                    }
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
            return false;

        }
    }

    public bool LoadAssets(UpdateAssetsCallback callback)
    {
        // With loading disabled, callback is called with true and the method returns false. There
        // is no null check on the callback here.
        if (!(m_canLoadAsset))
        {
            callback(true);
            return false;
        }
        if ((_UpdateAssetsThread != null) && (_UpdateAssetsThread.IsAlive))
        {
            // Returns false while a previous worker is alive, without storing the new callback.
            LogForThread.Log("   表弟别闹   ~~~~~");
            return false;
        }
        else if (_UpdateAssetsThread != null)
        {
            _UpdateAssetsThread.Abort();
        }

        // Stored before the thread starts because the worker calls it when it finishes or fails.
        m_eventUpdateThreadCompleted = callback;
        // The worker enumerates _packTasksDownload, so the queue must be filled before this call
        // and must not be refilled while the thread is alive.
        _UpdateAssetsThread = new Thread(new ThreadStart(UpdateAssetsThreadProc));
        _UpdateAssetsThread.Start();
        return true;
    }

    public void Fresh()
    {
        // Forwards to each task's Fresh. Does nothing when disabled or when no tasks exist.
        if (!(m_canLoadAsset)) return;

        if (_packTasks == null) return;

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            kvp.Value.Fresh();
        }
    }

    public void Release(bool abortCompress = false)
    {
        // Stops the worker thread before tasks are disposed, so the thread does not keep using
        // them.
        StopThread();

        _threadInfo.ForceStop = true;
        _curTask = null;

        // Without abortCompress only the thread, the ForceStop flag and _curTask are touched. With
        // it, tasks are cleaned up, the queue is cleared and the server version file is removed.
        // _packTasks itself keeps its entries either way.
        if (abortCompress)
        {

            if (_packTasks != null)
            {
                foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
                {
                    // Decode output is kept only for tasks that are both completed and Override.
                    // Every other task has it deleted before being disposed.
                    if (!kvp.Value.IsCompleted || !kvp.Value.Override)
                    {
                        kvp.Value.DeletedDecode();
                    }

                    kvp.Value.Dispose();
                }
            }

            _packTasksDownload.Clear();

            if (_xmlServerVersion != null)
            {
                _xmlServerVersion.DeletedFile();
                _xmlServerVersion = null;
            }
        }
    }

    public void DeletedAllFile(string except)
    {
        // Order matters here. Release(true) stops the thread and disposes tasks first. Then the
        // resources folder is removed, each task deletes its pack and decode data, _packTasks is
        // cleared, and both version files are deleted. Afterwards both containers are null, so
        // CheckAssets throws inside its try and returns false until ResetDecode supplies new ones.
        Release(true);
        DeletedAllResources(except, false);
        DeletedPack(true);
        DeletedDecode();
    }

    public void DeletedAllResources(string except, bool fuzzy)
    {
        try
        {
            // Deletes "<persistentDataPath>/resources" recursively. Errors are logged, not
            // rethrown.
            if (Directory.Exists(_externalAssetPackPath + "/" + "resources"))
            {
                Directory.Delete(_externalAssetPackPath + "/" + "resources", true);
            }
        }
        catch (Exception exception)
        {
            LogForThread.DebugLogException(exception);
        }
    }

    private void DeletedPack(bool deletedDecode)
    {
        // Passes deletedDecode through to each non-null task, then empties the dictionary, so
        // tasks cannot be reused afterwards.
        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if (kvp.Value != null)
            {
                kvp.Value.DeletedPack(deletedDecode);
            }
        }

        _packTasks.Clear();
    }

    private void DeletedDecode()
    {
        // Each file is deleted before its reference is dropped, because DeletedFile is called
        // through that reference.
        if (_xmlServerVersion != null)
        {
            _xmlServerVersion.DeletedFile();
        }

        if (_xmlLocalVersion != null)
        {
            _xmlLocalVersion.DeletedFile();
        }

        _xmlServerVersion = null;
        _xmlLocalVersion = null;
    }

    #region Download
    //刷新版本下载时的总大小
    public void GetSectionDonwLoadCount(eCheckLoadType type, uint uintInfo)
    {
        // Queues the incomplete tasks unlocked for a progression value and sums their remaining
        // bytes. A pack whose own value is above the limit is still queued if its previous pack's
        // value is within range.
        if (!(m_canLoadAsset)) return;

        // For Level, only the low 16 bits of uintInfo are compared, so 0x00010005 becomes 5. The
        // other types compare the full value.
        ushort levelInfo = (ushort)uintInfo;
        uint info = uintInfo;
        ushort level = 0;

        _progress.doneSectionSize = 0;
        _packTasksDownload.Clear();

        string previousName;
        uint chapter;
        uint petId;
        uint mountId;
        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if (!(kvp.Value.IsCompleted))
            {
                string packName = kvp.Value.PackName;
                if (type == eCheckLoadType.Level)
                {
                    level = _xmlServerVersion.GetPackLevel(packName);
                    if (level > levelInfo)
                    {
                        previousName = _xmlServerVersion.GetPackPreviousPack(packName);

                        // A previous pack missing from the server list is logged, and the pack is
                        // left out of the queue.
                        if (!_xmlServerVersion.HasPackVersion(previousName))
                        {
                            LogForThread.Log("Error :  AssetPackManagerEx GetSectionDonwLoadCount _xmlServerVersion has not contain previousPackName : " + previousName + " Type = " + type.ToString());
                            continue;
                        }

                        level = _xmlServerVersion.GetPackLevel(previousName);
                        // Level requires the previous pack to be strictly below the limit. With
                        // levelInfo 10, a pack at level 12 whose previous pack is at 10 is
                        // skipped, but one whose previous pack is at 9 is queued.
                        if (level >= levelInfo) continue;
                    }
                }
                else if (type == eCheckLoadType.Chapter)
                {
                    chapter = _xmlServerVersion.GetPackChapter(packName);
                    if (chapter > info)
                    {
                        previousName = _xmlServerVersion.GetPackPreviousPack(packName);

                        if (!_xmlServerVersion.HasPackVersion(previousName))
                        {
                            LogForThread.Log("Error :  AssetPackManagerEx GetSectionDonwLoadCount _xmlServerVersion has not contain previousPackName : " + previousName + " Type = " + type.ToString());
                            continue;
                        }

                        chapter = _xmlServerVersion.GetPackChapter(previousName);
                        // Chapter, PetID and MountID accept a previous value equal to the limit.
                        // With info 3, a chapter-5 pack whose previous pack is chapter 3 is
                        // queued.
                        if (chapter > info) continue;
                    }
                }
                else if (type == eCheckLoadType.PetID)
                {
                    petId = _xmlServerVersion.GetPackPetID(kvp.Value.PackName);
                    if (petId > info)
                    {
                        previousName = _xmlServerVersion.GetPackPreviousPack(packName);

                        if (!_xmlServerVersion.HasPackVersion(previousName))
                        {
                            LogForThread.Log("Error :  AssetPackManagerEx GetSectionDonwLoadCount _xmlServerVersion has not contain previousPackName : " + previousName + " Type = " + type.ToString());
                            continue;
                        }

                        petId = _xmlServerVersion.GetPackPetID(previousName);
                        if (petId > info) continue;
                    }
                }
                else if (type == eCheckLoadType.MountID)
                {

                    mountId = _xmlServerVersion.GetPackMountID(packName);
                    if (mountId > info)
                    {
                        previousName = _xmlServerVersion.GetPackPreviousPack(packName);

                        if (!_xmlServerVersion.HasPackVersion(previousName))
                        {
                            LogForThread.Log("Error :  AssetPackManagerEx GetSectionDonwLoadCount _xmlServerVersion has not contain previousPackName : " + previousName + " Type = " + type.ToString());
                            continue;
                        }

                        mountId = _xmlServerVersion.GetPackMountID(previousName);
                        if (mountId > info) continue;
                    }
                }

                // A type value that matches none of the branches above queues every incomplete
                // task.
                _progress.doneSectionSize += kvp.Value.TotalSize - kvp.Value.DownloadSize;
                _packTasksDownload.Add(kvp.Key, kvp.Value);
            }
        }
    }


    /// <summary>
    /// Orders incomplete tasks so that each pack's chain of previous packs is downloaded first.
    /// Each round takes the dictionary's first entry, follows GetPackPreviousPack while the
    /// previous pack is still pending, queues the deepest pack reached, and removes it. Example: C
    /// depends on B and B on A. Round 1 walks C to A and queues A. Round 2 walks C to B. Round 3
    /// queues C. The result is A, B, C.
    /// </summary>
    public void EnqueueAllAssetPackDownloadTaskMonitorToList()
    {
        if (!(m_canLoadAsset)) return;

        Dictionary<string, AssetPackDownloadTaskEx> tempList = new Dictionary<string, AssetPackDownloadTaskEx>();
        _packTasksDownload.Clear();

        _progress.doneSectionSize = 0;

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if (!(kvp.Value.IsCompleted))
            {
                tempList.Add(kvp.Key, kvp.Value);
                // Remaining bytes are counted for every incomplete task, before ordering.
                _progress.doneSectionSize += kvp.Value.TotalSize - kvp.Value.DownloadSize;
            }
        }

        try
        {
            int count = tempList.Count;
            AssetPackDownloadTaskEx task = null;
            for (int j = 0; j < count; j++)
            {
                //找出基包
                foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in tempList)
                {
                    task = kvp.Value;
                    break;
                }

                if (task != null)
                {
                    //找当前包的基包
                    bool hasPrevious;
                    string previousName;
                    do
                    {
                        previousName = _xmlServerVersion.GetPackPreviousPack(task.PackName);
                        // The walk stops at a pack with no previous name, or whose previous pack
                        // is already complete or queued.
                        if (string.IsNullOrEmpty(previousName))
                        {
                            hasPrevious = false;
                        }
                        else
                        {
                            hasPrevious = tempList.ContainsKey(previousName);
                            if (hasPrevious) task = tempList[previousName];
                        }
                    } while (hasPrevious);

                    _packTasksDownload.Add(task.PackName, task);
                    tempList.Remove(task.PackName);
                }
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }
    }

    public void EnqueueMD5AssetPackList()
    {
        // Queues only incomplete tasks of type Update, together with their remaining bytes.
        if (!(m_canLoadAsset)) return;

        _packTasksDownload.Clear();

        _progress.doneSectionSize = 0;

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if ((!(kvp.Value.IsCompleted)) && (kvp.Value.TaskType == eAssetTaskType.Update))
            {
                _packTasksDownload.Add(kvp.Key, kvp.Value);
                _progress.doneSectionSize += kvp.Value.TotalSize - kvp.Value.DownloadSize;
            }
        }
    }

    public void EnqueueFoeceUpdateAssetPackList()
    {
        // Queues incomplete forced tasks other than FIRST_PACK in ascending numeric order, then
        // appends FIRST_PACK. The ordering number is -1 for SCRIPT_SOURCE, 0 for the exact
        // ADD_PACK_NAME, N for "resources_forceupdate<N>", and -2 for a suffix that does not
        // parse. Example: script, forceupdate, forceupdate3, forceupdate12 come out in that order,
        // with 12 after 3 because the comparison is numeric, not by string.
        if (!m_canLoadAsset) return;

        _packTasksDownload.Clear();

        _progress.doneSectionSize = 0;

        Dictionary<string, int> tempList = new Dictionary<string, int>();
        Dictionary<string, AssetPackDownloadTaskEx> oldList = new Dictionary<string, AssetPackDownloadTaskEx>();

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if ((!kvp.Value.IsCompleted) && (kvp.Value.TaskType == eAssetTaskType.FoeceUpdate) && (!kvp.Key.Equals(FIRST_PACK)))
            {
                oldList.Add(kvp.Key, kvp.Value);
                _progress.doneSectionSize += kvp.Value.TotalSize - kvp.Value.DownloadSize;

                int index;
                if (kvp.Key.Equals(SCRIPT_SOURCE))
                {
                    index = -1;
                }
                else if (kvp.Key.Equals(ADD_PACK_NAME))
                {
                    index = 0;
                }
                else
                {
                    string indexStr = kvp.Key;
                    // Strips the first ADD_PACK_NAME.Length characters, leaving "12" for
                    // "resources_forceupdate12".
                    indexStr = indexStr.Remove(0, ADD_PACK_NAME.Length);

                    if (!int.TryParse(indexStr, out index))
                    {
                        LogForThread.Log("AssetPackManagerEx EnqueueFoeceUpdateAssetPackList Enqueue ADD_PACK_NAME List error , PackName = " + kvp.Key);
                        // Logged and given -2, which sorts ahead of the script pack.
                        index = -2;
                    }
                }

                tempList.Add(kvp.Key, index);
            }
        }

        {
            string packName = string.Empty;
            int order;

            while (tempList.Count > 0)
            {
                // -3 means no candidate has been picked yet, so the first entry of each pass is
                // taken unconditionally.
                order = -3;
                foreach (KeyValuePair<string, int> kvp in tempList)
                {
                    if (order == -3)
                    {
                        packName = kvp.Key;
                        order = kvp.Value;
                        continue;
                    }

                    // Strict comparison, so when orders tie, the entry met first in the pass wins.
                    if (order > kvp.Value)
                    {
                        order = kvp.Value;
                        packName = kvp.Key;
                    }
                }

                tempList.Remove(packName);

                // Guards against adding the same pack to the queue twice.
                if (!_packTasksDownload.ContainsKey(packName))
                {
                    _packTasksDownload.Add(packName, oldList[packName]);
                }
            }

            // 首包在ForceUpdate队列最后处理，保证把两行热更xml写入到本地version.xml之后进行覆盖写入
            if (_packTasks.ContainsKey(FIRST_PACK) && _packTasks[FIRST_PACK] != null)
            {
                // FIRST_PACK was left out of the sorted loop, so this Add cannot clash with a key
                // added there. It is appended whatever its type or state, the worker skips it if
                // it is already complete, and its bytes are not counted in doneSectionSize.
                _packTasksDownload.Add(FIRST_PACK, _packTasks[FIRST_PACK]);
            }
        }
    }

    /// <summary>
    /// 是否含有需要下载的Md5热更类型
    /// </summary>
    /// <returns></returns>
    public bool HasUpdateAsset()
    {
        // Returns true at the first incomplete Update task. Returns false when disabled or when
        // none remain.
        if (!m_canLoadAsset) return false;

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if ((!(kvp.Value.IsCompleted)) && (kvp.Value.TaskType == eAssetTaskType.Update))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 是否含有需要下载的解包类型
    /// </summary>
    /// <returns></returns>
    public bool HasNewAsset()
    {
        // Same scan as HasUpdateAsset, but looks for New tasks.
        if (!m_canLoadAsset) return false;

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if ((!(kvp.Value.IsCompleted)) && (kvp.Value.TaskType == eAssetTaskType.New))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 是否含有需要下载的强制热更类型
    /// </summary>
    /// <returns></returns>
    public bool HasForceUpdate()
    {
        // Same scan, but looks for FoeceUpdate tasks, including FIRST_PACK.
        if (!m_canLoadAsset) return false;

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            if ((!(kvp.Value.IsCompleted)) && (kvp.Value.TaskType == eAssetTaskType.FoeceUpdate))
            {
                return true;
            }
        }

        return false;
    }
    //刷新进度
    public void WindUpAnAccount()
    {
        // Rebuilds the done sizes from scratch by summing DownloadSize over every task, completed
        // ones included, split by type. Example: a New task at 100 and an Update task at 40 give
        // doneSize 140, doneSizeNew 100 and doneSizeMD5 40.
        if (!(m_canLoadAsset)) return;

        if (_progress == null) return;

        _progress.doneSize = 0;
        _progress.doneSizeMD5 = 0;
        _progress.doneSizeNew = 0;
        _progress.doneSizeFoeceUpdate = 0;

        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
        {
            _progress.doneSize += kvp.Value.DownloadSize;

            if (kvp.Value.TaskType == eAssetTaskType.New)
            {
                _progress.doneSizeNew += kvp.Value.DownloadSize;
            }
            else if (kvp.Value.TaskType == eAssetTaskType.Update)
            {
                _progress.doneSizeMD5 += kvp.Value.DownloadSize;
            }
            else
            {
                _progress.doneSizeFoeceUpdate += kvp.Value.DownloadSize;
            }
        }
    }

    #endregion

    public void SetLocalVersion()
    {
        // Copies the server's asset version into the local container and saves. Skipped if either
        // container is missing.
        if (!m_canLoadAsset) return;

        if (_xmlLocalVersion != null && _xmlServerVersion != null)
        {
            _xmlLocalVersion.SetAssetVersion(_xmlServerVersion.GetAssetVersion().version);
            _xmlLocalVersion.Save();
        }
    }

    #region XmlVersion
    /// <summary>
    /// 由Assets下载所有Asset包。
    /// </summary>
    private void UpdateAssetsThreadProc()
    {
        //GC在这个方法没用
        //我们一次只会解压一个文件，
        //并且只有MonoBehaviour.OnDestroy除了内存泄漏之外
        //清理内存的唯一方法，由于这个工作线程不是是可终止的（直到完成），
        //所以这意味着
        //MonoBehaviour.OnDestroy会建议我们什么GC不断膨胀实时内存，
        //怎么强制GC垃圾收集会导致应用程序延迟，并可终止与挂线…
        //在这里我们没有选择，暴力PUSH GC存储解压下一个资产包，
        //如果我们继续执行手动资产包更新（反复单击顶部推出按钮）失败

        System.GC.Collect();

        // Walks the queue in its enumeration order. Completed tasks are skipped. A failed download
        // or unpack calls the callback with false and ends the thread, leaving the remaining
        // queued tasks untouched.
        foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasksDownload)
        {
            _curTask = kvp.Value;

            if (!(_curTask.IsCompleted))
            {
                bool result = false;

                // Reset for each pack so the progress bar does not carry over the previous pack's
                // value.
                _progress.compressProgress = 0;
                _progress.currentFilename = _curTask.PackName;

                result = _curTask.Down();
                if (result)
                {
                    //把下载的包立刻搞进入目录中，防止退出重进后ini文件丢失。
                    if (!CompressFile(_curTask, out _progress.compressProgress)) //同步解压XML_TASK任务包
                    {
                        if (m_eventUpdateThreadCompleted != null)
                        {
                            m_eventUpdateThreadCompleted(false);
                        }
                        return;
                    }

                    // Saved after each pack, so packs finished before an interruption keep their
                    // recorded versions.
                    _xmlLocalVersion.Save();
                }
                else
                {
                    if (m_eventUpdateThreadCompleted != null)
                    {
                        m_eventUpdateThreadCompleted(false);
                    }

                    return;
                }
            }
        }

        {
            // If every task in _packTasks is done, SetVersion records the overall version and the
            // callback receives true. Otherwise the callback receives true only if this queue
            // finished, so a section run can report success while other packs are still pending.
            bool complete = true;

            foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasks)
            {
                if (!(kvp.Value.IsCompleted))
                {
                    complete = false;
                }
            }

            if (complete)
            {
                SetVersion();

                _xmlServerVersion.DeletedFile();
            }
            else
            {
                // Reused here to mean that every queued task completed.
                complete = true;

                foreach (KeyValuePair<string, AssetPackDownloadTaskEx> kvp in _packTasksDownload)
                {
                    if (!(kvp.Value.IsCompleted))
                    {
                        complete = false;
                    }
                }
            }

            if (m_eventUpdateThreadCompleted != null)
            {
                m_eventUpdateThreadCompleted(complete);
            }

            LogForThread.LogError("UpdateAssetsThreadProc Comleted");
        }
    }

    /// <summary>
    /// Unpacks a downloaded pack, passing m_ignoreList to the task. On success with a completed
    /// task, the pack's metadata goes into the local container. For Override tasks, decode data is
    /// also saved and the written files join the ignore list for later packs in the same run. The
    /// pack file is deleted in every case.
    /// </summary>
    private bool CompressFile(AssetPackDownloadTaskEx task, out float percent)
    {
        bool result = task.CompressFile(m_ignoreList, out percent);

        bool needDeleted = true;
        if (result && task.IsCompleted)
        {
            SetAssetsVersion(task);

            if (task.Override)
            {
                // Decode data is kept only for a successful Override task, which matches Release
                // keeping it only for completed Override tasks.
                needDeleted = false;
                task.SaveDecode(_externalAssetPackPath);

                for (int i = 0, max = task.WriteFileList.Count; i < max; i++)
                {
                    if (!m_ignoreList.Contains(task.WriteFileList[i]))
                    {
                        m_ignoreList.Add(task.WriteFileList[i]);
                    }
                }
            }
        }

        task.DeletedPack(needDeleted);

        return result;
    }

    private void StopThread()
    {
        // Aborts any existing thread object, whether it is alive or not.
        if (_UpdateAssetsThread != null)
        {
            _UpdateAssetsThread.Abort();
        }
    }

    #region xmlVersion
    /// <summary>
    /// Returns false for a pack not on the server. A pack missing locally returns true with type
    /// New, or FoeceUpdate for FIRST_PACK. A pack present in both returns true with type Update
    /// only when the server version compares greater. When the versions are equal or the local one
    /// is newer, it returns false and leaves type as it was.
    /// </summary>
    private bool ContrastVersionNeedUpdate(string packName, ref eAssetTaskType type)
    {
        if (!(_xmlServerVersion.Versions.ContainsKey(packName))) return false;

        if (!(_xmlLocalVersion.Versions.ContainsKey(packName)))
        {
            type = packName.Equals(FIRST_PACK) ? eAssetTaskType.FoeceUpdate : eAssetTaskType.New;
            return true;
        }

        bool result = _xmlServerVersion.Versions[packName].Compare(_xmlLocalVersion.Versions[packName]) > 0;

        if (result) type = eAssetTaskType.Update;

        return result;
    }

    /// <summary>
    /// Copies every server field for one pack into the local container. If SetPackVersion reports
    /// failure, a new entry with a cloned version is added instead. The container is then saved and
    /// m_eventSetPackVersion is fired with null.
    /// </summary>
    private void SetAssetsVersion(AssetPackDownloadTaskEx monitor)
    {
        string packName = monitor.PackName;

        StringVersionEx remote = _xmlServerVersion.GetPackVersion(packName);
        ushort level = _xmlServerVersion.GetPackLevel(packName);
        uint chapter = _xmlServerVersion.GetPackChapter(packName);
        uint petId = _xmlServerVersion.GetPackPetID(packName);
        uint mountId = _xmlServerVersion.GetPackMountID(packName);
        string previous = _xmlServerVersion.GetPackPreviousPack(packName);
        string md5Code = _xmlServerVersion.GetPackMD5Code(packName);
        long packs = _xmlServerVersion.GetPackSize(packName);
        long decodes = _xmlServerVersion.GetDecodeSize(packName);

        if (remote != null)
        {
            if (_xmlLocalVersion.HasPackVersion(packName))
            {
                if (_xmlLocalVersion.GetPackVersion(packName).Equals(_xmlServerVersion.GetPackVersion(packName)))
                {
                    // Returns early when the versions are already equal, which skips both the Save
                    // and the callback.
                    return;
                }

                bool result = _xmlLocalVersion.SetPackVersion(packName, _xmlServerVersion.GetPackVersion(packName));
                if (result)
                {
                    _xmlLocalVersion.SetPackLevel(packName, level);
                    _xmlLocalVersion.SetPackChapter(packName, chapter);
                    _xmlLocalVersion.SetPackPetID(packName, petId);
                    _xmlLocalVersion.SetPackMountID(packName, mountId);
                    _xmlLocalVersion.SetPackPreviousPack(packName, previous);
                    _xmlLocalVersion.SetPackMD5Code(packName, md5Code);
                    _xmlLocalVersion.SetPackSize(packName, packs);
                    _xmlLocalVersion.SetDecodeSize(packName, decodes);

                    _xmlLocalVersion.FreshMax();
                }
                else
                {
                    PackVersionEx p = new PackVersionEx(remote.Clone(), packName, level, 0, chapter, petId, mountId, previous, md5Code, packs, decodes);

                    _xmlLocalVersion.AddPackVersion(p);
                }
            }
            else
            {
                PackVersionEx p = new PackVersionEx(remote.Clone(), packName, level, 0, chapter, petId, mountId, previous, md5Code, packs, decodes);

                _xmlLocalVersion.AddPackVersion(p);
            }

            _xmlLocalVersion.Save();

            if (m_eventSetPackVersion != null)
            {
                m_eventSetPackVersion(null);
            }
        }
        else
        {
            // A pack absent from the server container is only logged, and the local container is
            // left unchanged.
            LogForThread.Log("AssetPackManager SetAssetsVersion _xmlServerVersion.GetPackVersion(packName) == null : packName = " + packName);
        }
    }

    /// <summary>
    /// Writes the server's overall version into the local container and saves it. The server
    /// version file is deleted only after that save, and only when both containers and the remote
    /// version exist.
    /// </summary>
    private void SetVersion()
    {
        if (_xmlLocalVersion != null)
        {
            if (_xmlServerVersion != null)
            {
                StringVersionEx remote = _xmlServerVersion.GetVersion();

                if (remote != null)
                {
                    _xmlLocalVersion.SetVersion(remote.version);
                    _xmlLocalVersion.Save();

                    _xmlServerVersion.DeletedFile();
                }
                else
                {
                    LogForThread.Log("AssetPackManager SetVersion remoteVersion = null");
                }
            }
        }
    }
    #endregion
    #endregion

    #region Values
    /// <summary>
    /// CheckAssets matches this with Contains. EnqueueFoeceUpdateAssetPackList strips it as a
    /// prefix to read the numeric order.
    /// </summary>
    public const string ADD_PACK_NAME = "resources_forceupdate";
    public const string SCRIPT_SOURCE = "resources_script";

    /// <summary>
    /// Its tasks are always placed last in the force-update queue.
    /// </summary>
    public const string FIRST_PACK = "resources_1first";

    /// <summary>
    /// Root folder for .pack and .ini files and the "resources" folder.
    /// </summary>
    private string _externalAssetPackPath;
    private string _internalAssetPackPath;
    private string _remoteAssetPackPath;

    /// <summary>
    /// Written by the worker thread and by the enqueue and accounting methods, and read by the
    /// public getters.
    /// </summary>
    private UpdateProgress _progress;

    private Thread _UpdateAssetsThread;
    private Thread _CompressThread;

    /// <summary>
    /// The task the worker is currently handling. Release clears it.
    /// </summary>
    private AssetPackDownloadTaskEx _curTask;
    private DownloadInfo _threadInfo;

    private TextVersionContainerEx _xmlLocalVersion = null;
    private TextVersionContainerEx _xmlServerVersion = null;

    private MyNetworkCredential _platformNetworkCredential;

    private UpdateAssetsCallback m_eventSetPackVersion;
    /// <summary>
    /// Called on the worker thread, with false on the first failure or with the completion result
    /// at the end. m_eventSetPackVersion also fires on that thread, through CompressFile.
    /// </summary>
    private UpdateAssetsCallback m_eventUpdateThreadCompleted;

    private Dictionary<string, AssetPackDownloadTaskEx> _packTasks;
    private Dictionary<string, AssetPackDownloadTaskEx> _packTasksDownload;

    /// <summary>
    /// Defaults to false, so the manager does nothing until CanLoadAsset is set to true.
    /// </summary>
    private bool m_canLoadAsset;

    #endregion
}
