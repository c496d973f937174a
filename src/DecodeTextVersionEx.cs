/*
 * Reads and writes a line-based version file in which each value sits between a <Name> and a
 * </Name> tag. The first non-empty line is a header holding game-wide versions and flags, kept in
 * one AssetVersionEx. Every later non-empty line describes one pack and becomes a PackVersionEx in
 * an ordered list. GetValue and the SetValue overloads parse and build the tags; SetLine and
 * SetTextVersion are the write-side mirror of DecodeText and the header parse. begin, next and end
 * give cursor-style iteration. Save rewrites the whole file, while Append adds one line to its
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

//编码版本信息，多了版本号
public class DecodeTextVersionEx : DecodeEx
{
    /// <summary>
    /// Tag names used inside pack lines; the same text is used for reading and writing, so a change
    /// here changes the file format.
    /// </summary>
    private const string LEVEL = "Level";
    private const string CHAPTER = "Chapter";
    private const string EQUIP_LEVEL = "EquipLevel";
    private const string PET_ID = "PetID";
    private const string MOUNT_ID = "MountID";
    private const string PREVIOUS_PACK = "PreviousPack";
    private const string MD5_LENGTH = "MD5Length";
    protected static string PACK_SIZE = "PackSize";
    protected static string DECODE_SIZE = "DecodeSize";

    /// <summary>
    /// Tag pieces: a value named Level is written as &lt;Level&gt;value&lt;/Level&gt;.
    /// </summary>
    private static string sMarkF = "<";
    private static string markE = ">";
    private static string eMarkF = "</";

    /// <summary>
    /// Pack entries in file order. begin and next hand out these same instances, so callers that
    /// change them change what Save writes.
    /// </summary>
    private List<PackVersionEx> _textLine;
    /// <summary>
    /// Cursor state for begin and next. _count is fixed when begin runs, so entries added later are
    /// seen only after the next begin.
    /// </summary>
    private int _index;
    private int _count;
    private PackVersionEx _curTextLine;
    /// <summary>
    /// Header values, built from 0.0.0 before any file is read, so a missing file still yields a
    /// header to save.
    /// </summary>
    private AssetVersionEx _packVersion;

    #region 构造函数

    /// <summary>
    /// When the file is missing, Save writes a header-only file at that path right away.
    /// </summary>
    public DecodeTextVersionEx(string path)
        : base(path)
    {
        _textLine = new List<PackVersionEx>();
        _packVersion = new AssetVersionEx("0.0.0");
        if (!File.Exists(_path))
        {
            DebugLogException("DecodeTextConfigEx can not find file : " + path);
            Save();
            return;
        }
        StreamReader reader = null;
        try
        {
            // Disposing the reader also closes the file. If FillingToList throws, the entries read
            // before the failure stay in the list.
            reader = new StreamReader(path, Encoding.UTF8);
            FillingToList(reader);
            reader.Dispose();
            reader.Close();
        }
        catch (Exception e)
        {
            DebugLogException(e);
            if (reader != null)
            {
                reader.Dispose();
                reader.Close();
            }
        }
    }

    /// <summary>
    /// Passes an empty path to the base, so Save() does nothing and Append cannot write until
    /// Save(path) has set a path.
    /// </summary>
    public DecodeTextVersionEx(Stream stream)
        : base(string.Empty)
    {
        _textLine = new List<PackVersionEx>();
        _packVersion = new AssetVersionEx("0.0.0");
        if (stream == null)
        {
            DebugLogException("DecodeTextConfigEx Stream = null");
            return;
        }
        StreamReader reader = null;
        try
        {
            // Disposing the reader also closes the caller's stream.
            reader = new StreamReader(stream, Encoding.UTF8);
            FillingToList(reader);
            reader.Dispose();
            reader.Close();
        }
        catch (Exception e)
        {
            DebugLogException(e);
            if (reader != null)
            {
                reader.Dispose();
                reader.Close();
            }
        }
    }

    void FillingToList(StreamReader stream)
    {
        string line;
        bool isFindVersion = false;
        // Stops at the first non-empty line, which is always treated as the header; blank lines
        // before it are skipped.
        while (!stream.EndOfStream && !isFindVersion)
        {
            line = stream.ReadLine();
            if (!string.IsNullOrEmpty(line))
            {
                isFindVersion = true;
                string strVersion = GetValue(VERSION, line);
                string strGameVersion = GetValue(GAMEVERSION, line);
                string strAssetVersion = GetValue(ASSET_VERSION, line);
                string strOldGameVersion = GetValue(OLD_GAME_VERSION, line);
                string strHighVersion = GetValue(HIGH_VERSION, line);
                string strCopyDone = GetValue(COPY_DONE, line);
                string strOpenApk = GetValue(OPEN_APK, line);
                string strOpenAsset = GetValue(OPEN_ASSET, line);
                string strHighEnter = GetValue(HIGH_ENTER, line);

                _packVersion.Version = new StringVersionEx(strVersion);
                _packVersion.GameVersion = new StringVersionEx(strGameVersion);
                _packVersion.OldGameVersion = new StringVersionEx(strOldGameVersion);
                _packVersion.HighVersion = new StringVersionEx(strHighVersion);
                _packVersion.AssetVersion = new StringVersionEx(strAssetVersion);
                // CopyCompleted is true only for 2, and HigherThanRemoteCanEnter only for 1.
                // OpenApkLoad and OpenAssetLoad are true when the tag is missing or empty and for
                // 1. Any other value gives false.
                _packVersion.CopyCompleted = !string.IsNullOrEmpty(strCopyDone) && strCopyDone.Equals("2");
                _packVersion.OpenApkLoad = string.IsNullOrEmpty(strOpenApk) || strOpenApk.Equals("1");
                _packVersion.OpenAssetLoad = string.IsNullOrEmpty(strOpenAsset) || strOpenAsset.Equals("1");
                _packVersion.HigherThanRemoteCanEnter = !string.IsNullOrEmpty(strHighEnter) && strHighEnter.Equals("1");
            }
        }
        // The remaining non-empty lines are pack entries; a line without a pack name or version is
        // logged and dropped.
        while (!stream.EndOfStream)
        {
            line = stream.ReadLine();
            if (!string.IsNullOrEmpty(line))
            {
                PackVersionEx textLine = DecodeText(line);
                if (textLine != null)
                {
                    _textLine.Add(textLine);
                }
            }
        }
    }

    /// <summary>
    /// Missing tags give empty strings, so an absent numeric field fails TryParse, is logged and
    /// becomes 0. equipLevel is passed as 0 because no EquipLevel tag is read.
    /// </summary>
    private PackVersionEx DecodeText(string s)
    {
        string strName = GetValue(PACKNAME, s);
        string strVersion = GetValue(VERSION, s);
        string strLevel = GetValue(LEVEL, s);
        string strChapter = GetValue(CHAPTER, s);
        string strPetID = GetValue(PET_ID, s);
        string strMountID = GetValue(MOUNT_ID, s);
        string previousPackPack = GetValue(PREVIOUS_PACK, s);
        string strMD5 = GetValue(MD5, s);
        string strPackSize = GetValue(PACK_SIZE, s);
        string strSize = GetValue(DECODE_SIZE, s);

        ushort level = 0;
        ushort equipLevel = 0;
        uint chapter = 0;
        uint petID = 0;
        uint mountID = 0;
        long packSize = 0;
        long decodeSize = 0;
        // A Level beyond the ushort range, such as 70000, fails to parse and becomes 0 rather than
        // wrapping.
        if (!ushort.TryParse(strLevel, out level))
        {
            DebugLogException("DecodeTextVersionEx FillingToList TryParse LEVEL fail = " + strLevel);
            level = 0;
        }
        if (!uint.TryParse(strChapter, out chapter))
        {
            DebugLogException("DecodeTextVersionEx FillingToList TryParse CHAPTER fail = " + strChapter);
            chapter = 0;
        }
        if (!uint.TryParse(strPetID, out petID))
        {
            DebugLogException("DecodeTextVersionEx FillingToList TryParse PET_ID fail = " + strPetID);
            petID = 0;
        }
        if (!uint.TryParse(strMountID, out mountID))
        {
            DebugLogException("DecodeTextVersionEx FillingToList TryParse MOUNT_ID fail = " + strMountID);
            mountID = 0;
        }
        if (!long.TryParse(strPackSize, out packSize))
        {
            DebugLogException("DecodeTextVersion FillingToList TryParse PACK_SIZE fail = " + strPackSize);
            packSize = 0;
        }
        if (!long.TryParse(strSize, out decodeSize))
        {
            DebugLogException("DecodeTextVersion FillingToList TryParse DECODE_SIZE fail = " + strSize);
            decodeSize = 0;
        }

        // Only PackName and Version are required; every other field may be absent.
        if (!string.IsNullOrEmpty(strName) && !string.IsNullOrEmpty(strVersion))
        {
            StringVersionEx intVersion = new StringVersionEx(strVersion);
            return new PackVersionEx(intVersion, strName, level, equipLevel, chapter, petID, mountID, previousPackPack.Trim(), strMD5.Trim(), packSize, decodeSize);
        }
        DebugLogException("DecodeTextVersionEx DecodeText TryParse error packName = " + strName + "\t version = " + strVersion);
        return null;
    }

    /// <summary>
    /// Writes the pack fields on one line in a fixed tag order. DecodeText finds tags by search, so
    /// reading back does not depend on that order. equipLevel is not written.
    /// </summary>
    private string SetLine(PackVersionEx textLine)
    {
        StringBuilder builder = new StringBuilder();
        SetValue(builder, PACKNAME, textLine.packname);
        SetValue(builder, VERSION, textLine.intVersion.version);
        SetValue(builder, LEVEL, textLine.level);
        SetValue(builder, CHAPTER, textLine.chapter);
        SetValue(builder, PET_ID, textLine.petID);
        SetValue(builder, MOUNT_ID, textLine.mountID);
        SetValue(builder, PREVIOUS_PACK, textLine.previousPackPack);
        SetValue(builder, MD5, textLine.md5Code);
        SetValue(builder, PACK_SIZE, textLine.packSize);
        SetValue(builder, DECODE_SIZE, textLine.decodeSize);
        return builder.ToString();
    }

    /// <summary>
    /// Writes CopyCompleted as 2 or 0 and the other flags as 1 or 0, so a save and reload through
    /// FillingToList keeps every flag.
    /// </summary>
    private string SetTextVersion(AssetVersionEx version)
    {
        StringBuilder builder = new StringBuilder();
        SetValue(builder, VERSION, version.Version.version);
        SetValue(builder, GAMEVERSION, version.GameVersion.version);
        SetValue(builder, OLD_GAME_VERSION, version.OldGameVersion.version);
        SetValue(builder, HIGH_VERSION, version.HighVersion.version);
        SetValue(builder, ASSET_VERSION, version.AssetVersion.version);
        SetValue(builder, COPY_DONE, version.CopyCompleted ? "2" : "0");
        SetValue(builder, OPEN_APK, version.OpenApkLoad ? "1" : "0");
        SetValue(builder, OPEN_ASSET, version.OpenAssetLoad ? "1" : "0");
        SetValue(builder, HIGH_ENTER, version.HigherThanRemoteCanEnter ? "1" : "0");
        return builder.ToString();
    }

    /// <summary>
    /// Finds the first &lt;name&gt; and the first &lt;/name&gt; and returns the trimmed text
    /// between them. For name Level and the line &lt;PackName&gt;a&lt;/PackName&gt;&lt;Level&gt; 3
    /// &lt;/Level&gt;, it returns 3. A missing opening tag returns an empty string.
    /// </summary>
    private string GetValue(string name, string s)
    {
        string sMark = sMarkF + name + markE;
        string eMark = eMarkF + name + markE;
        int sIndex = s.IndexOf(sMark);
        if (sIndex < 0)
        {
            return string.Empty;
        }
        int eIndex = s.IndexOf(eMark);
        int sLen = sMark.Length;
        string value;
        int valueBeginIndex = sIndex + sLen;
        // A missing closing tag gives eIndex -1, which is below sIndex, so the value runs to the
        // end of the line.
        if (eIndex < sIndex)
        {
            value = s.Substring(valueBeginIndex);
        }
        else
        {
            value = s.Substring(valueBeginIndex, eIndex - valueBeginIndex);
        }
        value = value.Trim();
        return value;
    }

    /// <summary>
    /// Writes one &lt;name&gt;value&lt;/name&gt; pair; the overloads below do the same with the
    /// value's default text form.
    /// </summary>
    private void SetValue(StringBuilder builder, string name, string value)
    {
        builder.Append(sMarkF);
        builder.Append(name);
        builder.Append(markE);
        builder.Append(value);
        builder.Append(eMarkF);
        builder.Append(name);
        builder.Append(markE);
    }

    private void SetValue(StringBuilder builder, string name, long value)
    {
        builder.Append(sMarkF);
        builder.Append(name);
        builder.Append(markE);
        builder.Append(value);
        builder.Append(eMarkF);
        builder.Append(name);
        builder.Append(markE);
    }

    private void SetValue(StringBuilder builder, string name, ushort value)
    {
        builder.Append(sMarkF);
        builder.Append(name);
        builder.Append(markE);
        builder.Append(value);
        builder.Append(eMarkF);
        builder.Append(name);
        builder.Append(markE);
    }

    private void SetValue(StringBuilder builder, string name, uint value)
    {
        builder.Append(sMarkF);
        builder.Append(name);
        builder.Append(markE);
        builder.Append(value);
        builder.Append(eMarkF);
        builder.Append(name);
        builder.Append(markE);
    }

    /// <summary>
    /// StringBuilder writes a bool as True or False, not the 1 or 0 used for header flags.
    /// </summary>
    private void SetValue(StringBuilder builder, string name, bool value)
    {
        builder.Append(sMarkF);
        builder.Append(name);
        builder.Append(markE);
        builder.Append(value);
        builder.Append(eMarkF);
        builder.Append(name);
        builder.Append(markE);
    }
    #endregion

    #region 对外接口

    //开始
    public PackVersionEx begin()
    {
        // Resets the cursor and returns the first entry, or null when the list is empty, which
        // equals end().
        _index = 0;
        _count = _textLine.Count;
        if (_index < _count)
        {
            _curTextLine = _textLine[_index];
        }
        else
        {
            _curTextLine = null;
        }
        return _curTextLine;
    }

    public PackVersionEx next()
    {
        // Returns null once past the last entry. Calling next before any begin uses a count of 0.
        ++_index;
        if (_index < _count)
        {
            _curTextLine = _textLine[_index];
        }
        else
        {
            _curTextLine = null;
        }
        return _curTextLine;
    }

    /// <summary>
    /// Always null, so loops run while the current entry differs from end().
    /// </summary>
    public PackVersionEx end()
    {
        return null;
    }

    /// <summary>
    /// 增加一行
    /// </summary>
    /// <param name="textLine"></param>
    /// <param name="save"></param>
    public void Append(PackVersionEx textLine, bool save)
    {
        // The entry is added in memory even when the write below fails.
        _textLine.Add(textLine);
        StreamWriter writer = null;

        if (save)
        {
            try
            {
                // Opens in append mode and adds one line without rewriting the header. With no
                // path set, the StreamWriter constructor throws and the error is only logged.
                writer = new StreamWriter(_path, true, Encoding.UTF8);
                writer.WriteLine(SetLine(textLine));
                writer.Flush();
                writer.Dispose();
                writer.Close();
            }
            catch (Exception e)
            {
                DebugLogException(e);
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
    }

    public void SetTextLine(PackVersionEx textLine, StringVersionEx version)
    {
        // Replaces the version with a new object built from the given text; nothing reaches disk
        // until Save.
        textLine.intVersion = new StringVersionEx(version.version);
    }

    //保存到path
    public void Save(string path)
    {
        StreamWriter writer = null;
        try
        {
            //检查目录是否存在，不存在则创建
            string dir = Path.GetDirectoryName(path);
            // GetDirectoryName gives an empty string for a bare file name, meaning the current
            // directory, which needs no creation.
            if (dir != string.Empty && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Overwrites the file with the header first, then every non-null entry, one per line.
            writer = new StreamWriter(path, false, Encoding.UTF8);
            //写入游戏的版本号
            string versionStr = SetTextVersion(_packVersion);
            writer.WriteLine(versionStr);
            //写入各资源包的版本信息
            for (int i = 0, count = _textLine.Count; i < count; ++i)
            {
                if (_textLine[i] != null)
                {
                    writer.WriteLine(SetLine(_textLine[i]));
                }
            }
            writer.Flush();
            writer.Dispose();
            writer.Close();
            // Set only after a successful write, so later Save() and Append calls target the new
            // path.
            _path = path;
        }
        catch (Exception e)
        {
            DebugLogException(e);
            if (writer != null)
            {
                writer.Close();
            }
        }
    }

    //保存到_path
    public void Save()
    {
        // No path means the object came from a stream and no Save(path) has run yet.
        if (string.IsNullOrEmpty(_path))
        {
            return;
        }
        Save(_path);
    }

    //版本号
    public void SetVersion(string version)
    {
        _packVersion.Version = new StringVersionEx(version);
    }
    public StringVersionEx GetVersion()
    {
        return _packVersion.Version;
    }

    //游戏的版本号
    public void SetGameVersion(string version)
    {
        _packVersion.GameVersion = new StringVersionEx(version);
    }
    public StringVersionEx GetGameVersion()
    {
        return _packVersion.GameVersion;
    }

    //asset的版本号
    public void SetAssetVersion(string version)
    {
        _packVersion.AssetVersion = new StringVersionEx(version);
    }
    public StringVersionEx GetAssetVersion()
    {
        return _packVersion.AssetVersion;
    }

    public void SetCopyDone(bool done)
    {
        _packVersion.CopyCompleted = done;
    }
    public bool GetCopyDone()
    {
        return _packVersion.CopyCompleted;
    }

    public void SetOpenApk(bool done)
    {
        _packVersion.OpenApkLoad = done;
    }
    public bool GetOpenApk()
    {
        return _packVersion.OpenApkLoad;
    }

    public void SetOpenAsset(bool done)
    {
        _packVersion.OpenAssetLoad = done;
    }
    public bool GetOpenAsset()
    {
        return _packVersion.OpenAssetLoad;
    }

    public void SetHighEnter(bool done)
    {
        _packVersion.HigherThanRemoteCanEnter = done;
    }

    public bool GetHighEnter()
    {
        return _packVersion.HigherThanRemoteCanEnter;
    }

    //最旧游戏的版本号
    public void SetOldGameVersion(string version)
    {
        _packVersion.OldGameVersion = new StringVersionEx(version);
    }
    public StringVersionEx GetOldGameVersion()
    {
        return _packVersion.OldGameVersion;
    }
    //最高的版本号
    public void SetHighVersion(string version)
    {
        _packVersion.HighVersion = new StringVersionEx(version);
    }
    public StringVersionEx GetHighVersion()
    {
        return _packVersion.HighVersion;
    }


    //比较游戏版本号与传入的旧游戏版本号
    public int CompareOldGameVersion(StringVersionEx old_version)
    {
        // Delegates to StringVersionEx.Compare, with the stored game version as the object
        // compared.
        return _packVersion.GameVersion.Compare(old_version);
    }

    //删除一行
    //在更新过程中，有些资源包被定位为无效，则可以删除
    public bool RemovePackVersion(PackVersionEx version)
    {
        // Contains and Remove use PackVersionEx equality, and only the first match is removed; the
        // whole file is then rewritten through Save().
        if (_textLine.Contains(version))
        {
            _textLine.Remove(version);
            Save();
            return true;
        }
        return false;
    }

    #endregion
}
