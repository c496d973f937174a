/*
 * Indexes the pack entries of a DecodeTextVersionEx by pack name for lookup and editing, and
 * caches the maximum level, chapter, pet and mount numbers. The dictionary and the decoder's list
 * hold the same PackVersionEx instances, so field changes made through the setters appear when
 * Save rewrites the file. Adding and removing go through both the dictionary and the decoder,
 * which writes the file at once; the other setters change memory only. Header versions and flags
 * pass straight through to the decoder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

public class TextVersionContainerEx
{
    DecodeTextVersionEx _decodeTextVersion;
    Dictionary<string, PackVersionEx> _versions;

    /// <summary>
    /// The live dictionary, not a copy; changes made through it bypass the decoder and the cached
    /// maxima.
    /// </summary>
    public Dictionary<string, PackVersionEx> Versions
    {
        get { return _versions; }
    }

    public int Count
    {
        get { return _versions.Count; }
    }

    /// <summary>
    /// Empty when built from a stream, until Save(path) runs.
    /// </summary>
    public string TextPath
    {
        get { return _decodeTextVersion.FilePath; }
    }

    //构建！
    public TextVersionContainerEx(string path)
    {
        _decodeTextVersion = new DecodeTextVersionEx(path);
        _versions = new Dictionary<string, PackVersionEx>();
        Filling();
    }

    /// <summary>
    /// 构造函数,加载版本txt文本
    /// </summary>
    /// <param name="stream"></param>
    public TextVersionContainerEx(Stream stream)
    {
        _decodeTextVersion = new DecodeTextVersionEx(stream);
        _versions = new Dictionary<string, PackVersionEx>();
        Filling();
    }

    void Filling()
    {
        // Walks the decoder's list until next returns null, the value end() returns.
        for (PackVersionEx version = _decodeTextVersion.begin(); version != _decodeTextVersion.end(); version = _decodeTextVersion.next())
        {
            try
            {
                // A duplicate or null pack name throws, is logged and skipped. The first entry
                // with a name wins in the dictionary, while the decoder's list keeps the others
                // and Save still writes them.
                _versions.Add(version.packname, version);
            }
            catch (System.Exception e)
            {
                DecodeEx.DebugLogException(e);
            }
        }
        FreshMax();
    }

    private ushort m_maxLevel;
    private uint m_maxChapter;
    private uint m_maxPetID;
    private uint m_maxMountID;
    /// <summary>
    /// Name of a pack whose level equals the highest level; empty when there are no entries.
    /// </summary>
    private string m_maxPackName = string.Empty;

    /// <summary>
    /// 刷新数据，取Level、chapter、petID、mountID的最大值
    /// </summary>
    public void FreshMax()
    {
        // tempChapter is reused for the pet and mount IDs, since all three are uint.
        ushort tempLevel = 0;
        uint tempChapter = 0;

        m_maxLevel = 0;
        m_maxChapter = 0;
        m_maxPetID = 0;
        m_maxMountID = 0;
        m_maxPackName = string.Empty;

        // The first pass takes each maximum on its own, so the four maxima may come from different
        // packs; with levels 3, 7 and 7 the maximum level is 7.
        foreach (KeyValuePair<string, PackVersionEx> pair in _versions)
        {
            tempLevel = pair.Value.level;
            if(tempLevel > m_maxLevel)
            {
                m_maxLevel = tempLevel;
            }

            tempChapter = pair.Value.chapter;
            if (tempChapter > m_maxChapter)
            {
                m_maxChapter = tempChapter;
            }

            tempChapter = pair.Value.petID;
            if (tempChapter > m_maxPetID)
            {
                m_maxPetID = tempChapter;
            }

            tempChapter = pair.Value.mountID;
            if (tempChapter > m_maxMountID)
            {
                m_maxMountID = tempChapter;
            }
        }

        // The second pass keeps the last pack enumerated whose level equals the maximum, so with
        // two packs at level 7 the later one in dictionary order is named.
        foreach (KeyValuePair<string, PackVersionEx> pair in _versions)
        {
            if(m_maxLevel == pair.Value.level)
            {
                m_maxPackName = pair.Value.packname;
            }
        }
    }

    public void AddPackVersion(PackVersionEx packVersion)
    {
        try
        {
            // A clone is stored, so the caller's object stays separate from the stored entry.
            PackVersionEx version = packVersion.Clone();
            // Add throws on an existing name before Append runs, so a duplicate leaves both the
            // dictionary and the file unchanged.
            _versions.Add(packVersion.packname, version);
            // The same clone goes into the dictionary and the decoder's list, and its line is
            // appended to the file at once.
            _decodeTextVersion.Append(version, true);
            FreshMax();
        }
        catch (System.Exception e)
        {
            DecodeEx.DebugLogException(e);
        }
    }

    public bool SetPackVersion(string packName, StringVersionEx version)
    {
        try
        {
            PackVersionEx packVersion = null;

            // An unknown name returns false without any change.
            if(!_versions.TryGetValue(packName, out packVersion))
            {
                return false;
            }
            if (packVersion != null)
            {
                // Changes the shared instance, so the dictionary sees the new version at once; the
                // file changes only when Save runs.
                _decodeTextVersion.SetTextLine(packVersion, version);
            }
            FreshMax();
        }
        catch (System.Exception e)
        {
            DecodeEx.DebugLogException(e);
            return false;
        }
        return true;
    }

    /// <summary>
    /// 删除ver文件中某个资源包的信息
    /// </summary>
    /// <param name="packName">资源包名</param>
    /// <returns>是否成功</returns>
    public bool RemovePackVersion(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            PackVersionEx version = _versions[packName];
            // Removed from the dictionary and the maxima first. The result is whether the decoder
            // also found and removed the entry, which also rewrites the file when a path is set.
            _versions.Remove(packName);
            FreshMax();
            return _decodeTextVersion.RemovePackVersion(version);
        }
        else
        {
            return false;
        }
    }

    public void Save(string path)
    {
        _decodeTextVersion.Save(path);
    }

    public void Save()
    {
        _decodeTextVersion.Save();
    }

    //删除文件
    public void DeletedFile()
    {
        _decodeTextVersion.DeletedFile();
    }

    public PackVersionEx GetPack(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName];
        }
        return null;
    }

    /// <summary>
    /// Returns null for an unknown pack name, whereas the numeric getters below return 0.
    /// </summary>
    public StringVersionEx GetPackVersion(string packName)
    {
        PackVersionEx packVersion = null;

        if (_versions.TryGetValue(packName, out packVersion))
        {
            return packVersion.intVersion;
        }
        return null;
    }

    public bool HasPackVersion(string packName)
    {
        return _versions.ContainsKey(packName);
    }

    public void SetVersion(string version)
    {
        // Trimmed before storing; a null version throws here.
        version = version.Trim();
        _decodeTextVersion.SetVersion(version);
    }

    public StringVersionEx GetVersion()
    {
        return _decodeTextVersion.GetVersion();
    }

    public void SetGameVersion(StringVersionEx version)
    {
        _decodeTextVersion.SetGameVersion(version.version);
    }

    public StringVersionEx GetGameVersion()
    {
        return _decodeTextVersion.GetGameVersion();
    }

    public void SetAssetVersion(string version)
    {
        _decodeTextVersion.SetAssetVersion(version);
    }

    public StringVersionEx GetAssetVersion()
    {
        return _decodeTextVersion.GetAssetVersion();
    }

    public void SetCopyDone(bool done)
    {
        _decodeTextVersion.SetCopyDone(done);
    }

    public bool GetCopyDone()
    {
        return _decodeTextVersion.GetCopyDone();
    }

    public void SetOpenApk(bool done)
    {
        _decodeTextVersion.SetOpenApk(done);
    }

    public bool GetOpenApk()
    {
        return _decodeTextVersion.GetOpenApk();
    }

    public void SetOpenAsset(bool done)
    {
        _decodeTextVersion.SetOpenAsset(done);
    }


    public bool GetOpenAsset()
    {
        return _decodeTextVersion.GetOpenAsset();
    }

    public void SetHighEnter(bool done)
    {
        _decodeTextVersion.SetHighEnter(done);
    }


    public bool GetHighEnter()
    {
        return _decodeTextVersion.GetHighEnter();
    }


    public void SetOldGameVersion(string version)
    {
        _decodeTextVersion.SetOldGameVersion(version);
    }

    public StringVersionEx GetOldGameVersion()
    {
        return _decodeTextVersion.GetOldGameVersion();
    }

    public void SetHighVersion(string version)
    {
        _decodeTextVersion.SetHighVersion(version);
    }

    public StringVersionEx GetHighVersion()
    {
        return _decodeTextVersion.GetHighVersion();
    }

    public int CompareOldGameVersion(StringVersionEx old_version)
    {
        return _decodeTextVersion.CompareOldGameVersion(old_version);
    }

    /// <summary>
    /// This and the other per-pack setters change only the stored instance. The file changes on
    /// Save, and GetMaxLevel and GetMaxPackName change only after FreshMax runs.
    /// </summary>
    public void SetPackLevel(string packName, ushort level)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].level = level;
        }
    }
    public ushort GetPackLevel(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].level;
        }
        return 0;
    }
    public void SetPackChapter(string packName, uint chapter)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].chapter = chapter;
        }
    }
    public uint GetPackChapter(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].chapter;
        }
        return 0;
    }
    /// <summary>
    /// equipLevel is not among the fields written to the file, so this value lives in memory only.
    /// </summary>
    public void SetPackEquipLevel(string packName, ushort equipLevel)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].equipLevel = equipLevel;
        }
    }
    public ushort GetPackEquipLevel(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].equipLevel;
        }
        return 0;
    }

    public void SetPackPetID(string packName, uint petID)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].petID = petID;
        }
    }

    public uint GetPackPetID(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].petID;
        }
        return 0;
    }

    public void SetPackMountID(string packName, uint mountID)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].mountID = mountID;
        }
    }

    public uint GetPackMountID(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].mountID;
        }
        return 0;
    }

    public void SetPackPreviousPack(string packName, string previousPackPack)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].previousPackPack = previousPackPack;
        }
    }
    /// <summary>
    /// An unknown name gives an empty string here and in GetPackMD5Code.
    /// </summary>
    public string GetPackPreviousPack(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].previousPackPack;
        }
        return string.Empty;
    }
    public void SetPackMD5Code(string packName, string md5Code)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].md5Code = md5Code;
        }
    }
    public string GetPackMD5Code(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].md5Code;
        }
        return string.Empty;
    }
    public void SetPackSize(string packName, long size)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].packSize = size;
        }
    }
    public long GetPackSize(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].packSize;
        }
        return 0;
    }
    public void SetDecodeSize(string packName, long size)
    {
        if (_versions.ContainsKey(packName))
        {
            _versions[packName].decodeSize = size;
        }
    }
    public long GetDecodeSize(string packName)
    {
        if (_versions.ContainsKey(packName))
        {
            return _versions[packName].decodeSize;
        }
        return 0;
    }

    /// <summary>
    /// Value from the last FreshMax run; it is not recomputed on each call.
    /// </summary>
    public ushort GetMaxLevel()
    {
        return m_maxLevel;
    }

    public uint GetMaxChapter()
    {
        return m_maxChapter;
    }

    public uint GetMaxPetID()
    {
        return m_maxPetID;
    }

    public uint GetMaxMountID()
    {
        return m_maxMountID;
    }

    public string GetMaxPackName()
    {
        return m_maxPackName;
    }
}
