/*
 * Reads and writes a line-based index format in which each value sits between <Name> and </Name>
 * tags, and models the three-part version numbers it carries. DecodeTextConfigEx parses the first
 * non-empty line as the Version and each later non-empty line as a TextLineEx with a Path and
 * FileSize, keyed by path. TextConfigContainerEx wraps it for callers such as the pack downloader,
 * which builds one from a pack's index bytes. IntVersionEx holds the numbers and carries overflow
 * between parts, StringVersionEx keeps a dotted string in step with them, and PackVersionEx and
 * AssetVersionEx group versions with pack and app data.
 */
using System.Xml;
using System.IO;
using System;
using System.Collections.Generic;

public class DecodeEx
{
    /// <summary>
    /// Tag names for the &lt;Name&gt;value&lt;/Name&gt; format; VERSION, PATH, SIZE and INDEX are
    /// the ones DecodeTextConfigEx reads or writes.
    /// </summary>
    protected const string PATH = "Path";
    protected const string MD5 = "MD5";
    protected const string SIZE = "FileSize";
    protected const string INDEX = "Index";
    protected const string ASSET = "Asset";
    protected const string VERSION = "Version";
    protected const string PACKNAME = "PackName";
    protected const string GAMEVERSION = "GameVersion";
    protected const string OLD_GAME_VERSION = "OldVersion";
    protected const string HIGH_VERSION = "HighVersion";
    protected const string ASSET_VERSION = "AssetVersion";
    protected const string COPY_DONE = "CopyDone";
    protected const string OPEN_APK = "OpenApk";
    protected const string OPEN_ASSET = "OpenAsset";
    protected const string HIGH_ENTER = "HighEnter";

    protected string _path;
    public string FilePath { get { return _path; } }

    public DecodeEx(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Exceptions from the delete are logged, not thrown.
    /// </summary>
    public void DeletedFile()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex)
        {
            LogForThread.DebugLogException(ex);
        }
    }

    public static void DebugLogException(Exception ex)
    {   
    }

    public static void DebugLogException(string msg)
    {
    }
}

public class TextLineEx
{
    public string path;
    public long size;

    public TextLineEx(string p, long s)
    {
        path = p;
        size = s;
    }

    public TextLineEx Clone()
    {
        return new TextLineEx(path, size);
    }
}

public class PackVersionEx
{
    public string packname;
    public StringVersionEx intVersion;
    public ushort level;
    public ushort equipLevel;
    public uint chapter;
    public uint petID;
    public uint mountID;
    public string previousPackPack;
    public string md5Code;
    public long packSize;
    public long decodeSize;

    public PackVersionEx(StringVersionEx version, string sPackname, ushort leve, ushort equipLeve, uint chap, uint petid, uint mountid, string previousPackPack, string md5Code, long packS, long decodeS)
    {
        packname = sPackname;
        intVersion = version;
        level = leve;
        equipLevel = equipLeve;
        chapter = chap;
        petID = petid;
        mountID = mountid;
        this.previousPackPack = previousPackPack;
        this.md5Code = md5Code;
        packSize = packS;
        decodeSize = decodeS;
    }

    /// <summary>
    /// Orders by version alone; the other fields play no part.
    /// </summary>
    public int Compare(PackVersionEx v)
    {
        return intVersion.Compare(v.intVersion);
    }

    public PackVersionEx Clone()
    {
        // The clone gets the same StringVersionEx object, so a version change made through either
        // instance shows in both.
        return new PackVersionEx(intVersion, packname, level, equipLevel, chapter, petID, mountID, previousPackPack, md5Code, packSize, decodeSize);
    }
}

public class StringVersionEx
{
    public string version;
    public IntVersionEx intVersion;

    /// <summary>
    /// Parsing goes through IntVersionEx, so the string is normalized: "1.02.3" becomes "1.2.3" and
    /// anything malformed becomes "0.0.0".
    /// </summary>
    public StringVersionEx(string v)
    {
        intVersion = new IntVersionEx(v);
        version = intVersion.ToStringVersion(".");
    }

    public void VersionAdd()
    {
        intVersion.Add();
        version = intVersion.ToStringVersion(".");
    }

    public void AddStringVersionEx(StringVersionEx v)
    {
        if (v == null)
        {
            return;
        }
        intVersion.AddIntVersionEx(v.intVersion);
        version = intVersion.ToStringVersion(".");
    }

    /// <summary>
    /// Copies iVersion's parts into this object's own IntVersionEx rather than keeping iVersion,
    /// then refreshes the string.
    /// </summary>
    public void SetVersion(IntVersionEx iVersion)
    {
        version = iVersion.ToStringVersion(".");
        iVersion.Copy(intVersion);
    }

    /// <summary>
    /// A null argument ranks below any version, so the result is 1.
    /// </summary>
    public int Compare(StringVersionEx v)
    {
        if (v == null)
        {
            return 1;
        }
        return intVersion.Campare(v.intVersion);
    }

    public int Compare(StringVersionEx v, int index)
    {
        if (v == null)
        {
            return 1;
        }
        return intVersion.Campare(v.intVersion, index);
    }

    /// <summary>
    /// Reparses the string, so the clone has its own IntVersionEx.
    /// </summary>
    public StringVersionEx Clone()
    {
        return new StringVersionEx(version);
    }
}

public class IntVersionEx
{
    public int First;
    public int Second;
    public int Third;

    /// <summary>
    /// Needs exactly three dot-separated integers; an empty string, another part count, or a part
    /// int.Parse rejects or that is too large for an int leaves 0.0.0.
    /// </summary>
    public IntVersionEx(string version)
    {
        if (string.IsNullOrEmpty(version))
        {
            First = 0;
            Second = 0;
            Third = 0;
            return;
        }

        string[] data = version.Split('.');
        if (data.Length != 3)
        {
            First = 0;
            Second = 0;
            Third = 0;
            return;
        }

        try
        {
            First = int.Parse(data[0]);
            Second = int.Parse(data[1]);
            Third = int.Parse(data[2]);
        }
        catch (Exception)
        {
            First = 0;
            Second = 0;
            Third = 0;
        }
    }

    /// <summary>
    /// Example: 1.2.99 becomes 1.3.0 and 1.99.99 becomes 2.0.0.
    /// </summary>
    public void Add()
    {
        Third++;
        Format();
    }

    /// <summary>
    /// Adds part by part, then Format carries: 1.50.80 plus 0.60.30 gives 1.110.110, carried to
    /// 2.11.10.
    /// </summary>
    public void AddIntVersionEx(IntVersionEx v)
    {
        if (v == null)
        {
            return;
        }
        Third += v.Third;
        Second += v.Second;
        First += v.First;
        Format();
    }

    /// <summary>
    /// Carries Third and Second into the next part in steps of 100, so both stay below 100 for
    /// non-negative input; First has no limit.
    /// </summary>
    private void Format()
    {
        int tempthird = Third % 100;
        int addtempsecond = Third / 100;
        Third = tempthird;
        Second += addtempsecond;
        int tempsecond = Second % 100;
        int addtempFirst = Second / 100;
        Second = tempsecond;
        First += addtempFirst;
    }

    /// <summary>
    /// Returns the difference of the first unequal part, positive when this version is higher:
    /// 1.4.0 against 1.2.9 gives 2.
    /// </summary>
    public int Campare(IntVersionEx v)
    {
        int value = First - v.First;
        if (value != 0)
            return value;
        value = Second - v.Second;
        if (value != 0)
            return value;
        value = Third - v.Third;
        return value;
    }

    /// <summary>
    /// index 1 or lower compares First only, 2 compares First and Second, 3 or higher all three
    /// parts.
    /// </summary>
    public int Campare(IntVersionEx v, int index)
    {
        int campareindex = index >= 3 ? 3 : index;
        campareindex = index <= 1 ? 1 : index;

        // Example: 1.2.3 against 1.4.0 gives 0 at index 1 and -2 at index 2 or higher.
        int value = First - v.First;
        if (campareindex == 1)
        {
            return value;
        }
        if (value != 0)
            return value;
        value = Second - v.Second;
        if (campareindex == 2)
        {
            return value;
        }
        if (value != 0)
            return value;
        value = Third - v.Third;
        return value;
    }

    public string ToStringVersion(string separator = ".")
    {
        return First + separator + Second + separator + Third;
    }

    /// <summary>
    /// Copies from this object into version, overwriting its three parts.
    /// </summary>
    public void Copy(IntVersionEx version)
    {
        version.First = First;
        version.Second = Second;
        version.Third = Third;
    }
}

public class AssetVersionEx
{
    public StringVersionEx Version;
    public StringVersionEx GameVersion;
    public StringVersionEx OldGameVersion;//旧游戏版本
    public StringVersionEx HighVersion;
    public StringVersionEx AssetVersion;
    public bool CopyCompleted;
    public bool OpenApkLoad;
    public bool OpenAssetLoad;
    public bool HigherThanRemoteCanEnter;

    public AssetVersionEx(string version, string gameVersion, string oldVersion, string highVersion, string assetVersion, bool copyCompleted, bool openApk, bool openAsset, bool highCanEnter)
    {
        Version = new StringVersionEx(version);
        GameVersion = new StringVersionEx(gameVersion);
        OldGameVersion = new StringVersionEx(oldVersion);
        HighVersion = new StringVersionEx(highVersion);
        AssetVersion = new StringVersionEx(assetVersion);
        CopyCompleted = copyCompleted;
        OpenApkLoad = openApk;
        OpenAssetLoad = openAsset;
        HigherThanRemoteCanEnter = highCanEnter;
    }

    /// <summary>
    /// Fresh record: every version except the game version is 0.0.0, and both load flags are on.
    /// </summary>
    public AssetVersionEx(string gameVersion)
    {
        Version = new StringVersionEx("0.0.0");
        GameVersion = new StringVersionEx(gameVersion);
        OldGameVersion = new StringVersionEx("0.0.0");
        HighVersion = new StringVersionEx("0.0.0");
        AssetVersion = new StringVersionEx("0.0.0"); 
        CopyCompleted = false;
        OpenApkLoad = true;
        OpenAssetLoad = true;
        HigherThanRemoteCanEnter = false;
    }
}


public class DecodeTextConfigEx : DecodeEx
{
    static string sMarkF = "<";
    static string markE = ">";
    static string eMarkF = "</";

    /// <summary>
    /// Entries keyed by path; when loading, the first line for a path wins.
    /// </summary>
    private Dictionary<string, TextLineEx> _textLine;
    private StringVersionEx _version;

    public Dictionary<string, TextLineEx> TextLineEx { get { return _textLine; } }
    public StringVersionEx Version { get { return _version; } }

    public DecodeTextConfigEx(string path)
        : base(path)
    {
        _textLine = new Dictionary<string, TextLineEx>();
        _version = new StringVersionEx("0.0.0");

        // A missing file is created at once, holding only the 0.0.0 version line.
        if (!File.Exists(path))
        {
            DebugLogException("DecodeTextConfigEx can not find file : " + path);
            Save();
            return;
        }

        StreamReader stream = new StreamReader(path, System.Text.Encoding.UTF8);
        FillingToList(stream);
        stream.Dispose();
        stream.Close();
    }

    /// <summary>
    /// Starts with an empty path; Save(path) sets one later.
    /// </summary>
    public DecodeTextConfigEx(Stream stream)
        : base(string.Empty)
    {
        _textLine = new Dictionary<string, TextLineEx>();
        _version = new StringVersionEx("0.0.0");

        StreamReader sreader = new StreamReader(stream, System.Text.Encoding.UTF8);
        FillingToList(sreader);
        // Disposing the reader also closes the stream passed in.
        sreader.Dispose();
        sreader.Close();
    }

    public void RemoveTextLine(string key, bool save)
    {
        if (_textLine.ContainsKey(key))
        {
            _textLine.Remove(key);
        }

        if (save)
        {
            Save();
        }
    }

    /// <summary>
    /// Rewrites the whole file: the version line first, then one line per non-null entry numbered
    /// from 1, e.g.
    /// &lt;Index&gt;1&lt;/Index&gt;&lt;Path&gt;a.png&lt;/Path&gt;&lt;FileSize&gt;12&lt;/FileSize&gt;.
    /// The path is kept for later Save() and Append calls even if writing fails.
    /// </summary>
    public void Save(string path)
    {
        _path = path;

        StreamWriter sw = null;
        try
        {
            string dirPath = Path.GetDirectoryName(path);
            if (dirPath != string.Empty && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            sw = new StreamWriter(path, false, System.Text.Encoding.UTF8);
            sw.WriteLine(SetVersion(_version));
            int index = 0;
            foreach (KeyValuePair<string, TextLineEx> kv in _textLine)
            {
                if (kv.Value != null)
                {
                    sw.WriteLine(SetLine(++index, kv.Value));
                }
            }
            sw.Flush();
            sw.Dispose();
            sw.Close();
        }
        catch (Exception ex)
        {
            DebugLogException(ex);
            if (sw != null)
            {
                sw.Close();
            }
        }
    }

    public void Save()
    {
        Save(_path);
    }

    public bool HasTextLine(string key)
    {
        return _textLine.ContainsKey(key);
    }

    public void Append(TextLineEx textLine, bool save)
    {
        bool replaced = _textLine.ContainsKey(textLine.path);
        if (replaced)
        {
            _textLine.Remove(textLine.path);
            DebugLogException(_path + "\n\rDecodeTextConfig Append Has Same Key = " + textLine.path);
        }

        _textLine.Add(textLine.path, textLine);

        StreamWriter sw = null;
        if (save && replaced)
        {
            // The file already holds a line for this path, and a reload keeps the first one, so
            // the whole file is written again.
            Save();
        }
        else if (save)
        {
            // Only the new line is appended, numbered by the entry count; FillingToList ignores
            // Index, so the number does not affect loading.
            try
            {
                sw = new StreamWriter(_path, true, System.Text.Encoding.UTF8);
                sw.WriteLine(SetLine(_textLine.Count, textLine));
                sw.Flush();
                sw.Dispose();
                sw.Close();
            }
            catch (Exception ex)
            {
                DebugLogException(ex);
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }
    }

    /// <summary>
    /// Updates the stored entry in place; the dictionary key stays key even when line.path differs,
    /// and the new path is trimmed.
    /// </summary>
    public bool SetTextLine(string key, TextLineEx line)
    {
        if (!_textLine.ContainsKey(key))
        {
            return false;
        }

        _textLine[key].path = line.path.Trim();
        _textLine[key].size = line.size;

        return true;
    }

    public void Clear()
    {
        _textLine.Clear();
    }

    /// <summary>
    /// The first non-empty line is always taken as the version line; without a Version tag it
    /// parses as 0.0.0. Later lines with an unparseable FileSize or an already seen path are
    /// skipped.
    /// </summary>
    private void FillingToList(StreamReader stream)
    {
        while (!stream.EndOfStream)
        {
            string s = stream.ReadLine();
            if (!string.IsNullOrEmpty(s))
            {
                string value = GetValue(DecodeEx.VERSION, s);

                _version.SetVersion(new IntVersionEx(value));
                break;
            }
        }

        while (!stream.EndOfStream)
        {
            string text = stream.ReadLine();
            if (!string.IsNullOrEmpty(text))
            {
                TextLineEx textline = DecodeText(text);

                if (textline != null && !_textLine.ContainsKey(textline.path))
                {
                    _textLine.Add(textline.path, textline);
                }
            }
        }
    }

    /// <summary>
    /// A line without a Path tag gets an empty path as its key.
    /// </summary>
    private TextLineEx DecodeText(string s)
    {
        long size;
        if (!long.TryParse(GetValue(DecodeEx.SIZE, s), out size))
        {
            DebugLogException("DecodeTextConfigEx DecodeText TryParse error value = " + GetValue(DecodeEx.SIZE, s));
            return null;
        }

        return new TextLineEx(GetValue(DecodeEx.PATH, s), size);
    }

    private string SetVersion(StringVersionEx v)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        SetValue(builder, DecodeEx.VERSION, v.version);  
        return builder.ToString();
    }

    private string SetLine(int index, TextLineEx textLine)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        SetValue(builder, DecodeEx.INDEX, index);
        SetValue(builder, DecodeEx.PATH, textLine.path);
        SetValue(builder, DecodeEx.SIZE, textLine.size);
        return builder.ToString();
    }

    /// <summary>
    /// Takes the text after the first &lt;name&gt; up to the first &lt;/name&gt;, trimmed; with no
    /// opening tag it returns empty, and with the closing tag missing or earlier it takes the rest
    /// of the line. Example: FileSize in
    /// &lt;Path&gt;a.png&lt;/Path&gt;&lt;FileSize&gt;12&lt;/FileSize&gt; starts at index 28 and
    /// returns "12".
    /// </summary>
    private string GetValue(string name, string s)
    {
        string nameS = sMarkF + name + markE;
        string nameE = eMarkF + name + markE;

        int taginS = s.IndexOf(nameS);
        if (taginS < 0) 
            return string.Empty;

        int taginE = s.IndexOf(nameE);

        int sNameSLen = nameS.Length;
        string value;

        int getS = taginS + sNameSLen;
        if (taginE < taginS)
        {
            value = s.Substring(getS);
        }
        else
        {
            value = s.Substring(getS, taginE - getS);
        }
        value = value.Trim();
        return value;
    }

    /// <summary>
    /// Values are written as they are, with no escaping of &lt; or &gt;.
    /// </summary>
    private void SetValue(System.Text.StringBuilder builder, string name, string value)
    {
        builder.Append(sMarkF);
        builder.Append(name);
        builder.Append(markE);
        builder.Append(value);

        builder.Append(eMarkF);
        builder.Append(name);
        builder.Append(markE);
    }

    private void SetValue(System.Text.StringBuilder builder, string name, long value)
    {
        builder.Append(sMarkF);
        builder.Append(name);
        builder.Append(markE);
        builder.Append(value);

        builder.Append(eMarkF);
        builder.Append(name);
        builder.Append(markE);
    }
}

public class TextConfigContainerEx
{
    private DecodeTextConfigEx _decodeTextConfig;

    public Dictionary<string, TextLineEx> FileList { get { return _decodeTextConfig.TextLineEx; } }
    public int Count 
    {
        get
        {
            if (FileList.Count == 0)
            {
                return 0;
            }
            else
            {
                return FileList.Count;
            }
        }
    }

    public string TextPath { get { return _decodeTextConfig.FilePath; } }
    public int TotalCount { get { return FileList.Count; } }

    public long TotalSize { get { return GetTotalSize(); } }

    public TextConfigContainerEx(string path)
    {
        _decodeTextConfig = new DecodeTextConfigEx(path);
    }

    public TextConfigContainerEx(Stream stream)
    {
        _decodeTextConfig = new DecodeTextConfigEx(stream);
    }

    public void Append(TextLineEx line, bool save)
    {
        try
        {
            // Stores a copy, so later changes to the caller's TextLineEx do not reach the index.
            _decodeTextConfig.Append(line.Clone(), save);
        }
        catch (Exception ex)
        {  
            DecodeEx.DebugLogException(ex);
            DecodeEx.DebugLogException(line.path);
        }
    }

    public bool SetTextLine(string key, TextLineEx line)
    {
        return _decodeTextConfig.SetTextLine(key, line);
    }

    public void Clear()
    {
        _decodeTextConfig.Clear();
    }

    public void Save(string path)
    {
        _decodeTextConfig.Save(path);
    }

    public void Save()
    {
        _decodeTextConfig.Save();
    }

    public bool HasFile(string key)
    {
        return FileList.ContainsKey(key);
    }

    public void DeletedFile()
    {
        _decodeTextConfig.DeletedFile();
    }

    /// <summary>
    /// Returns null for an unknown key instead of throwing.
    /// </summary>
    public TextLineEx GetTextLineElement(string key)
    {
        if (!HasFile(key))
        {
            DecodeEx.DebugLogException("XmlElement " + key + "can not find");
            return null;
        }

        return FileList[key];
    }

    /// <summary>
    /// Sums the FileSize of every entry; an empty index gives 0.
    /// </summary>
    private long GetTotalSize()
    {
        long size = 0;
        foreach (KeyValuePair<string, TextLineEx> file in FileList)
        {
            size += file.Value.size;
        }
        return size;
    }

    /// <summary>
    /// Copies into the existing StringVersionEx, so references obtained from GetVersion see the
    /// change.
    /// </summary>
    public void SetVersion(IntVersionEx version)
    {
        _decodeTextConfig.Version.SetVersion(version);
    }

    public StringVersionEx GetVersion()
    {
        return _decodeTextConfig.Version;
    }
}
