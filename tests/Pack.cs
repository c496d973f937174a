/*
 * Builds a pack in memory together with its version.ini line, so CDN and unpack tests can serve or
 * decode packs made from plain text entries. The index is written through a TextConfigContainerEx
 * saved to a temporary file, then read back as bytes. The header, the index and the data follow
 * the layout described below. Because DecodeSize holds the index length, entry data always starts
 * at byte 20 plus DecodeSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

// Makes a pack: the data's MD5 in 16 bytes, the index length in 4, the index text as
// TextConfigContainerEx writes it, then the entries' bytes in index order.
public class Pack
{
    public byte[] Bytes;
    public string Md5;
    /// <summary>
    /// PackSize counts only the entry data, without the 20 header bytes or the index.
    /// </summary>
    public long PackSize;
    public long DecodeSize;

    public Pack(params KeyValuePair<string, string>[] entries)
    {
        string indexFile = Path.GetTempFileName();
        // The index starts from a version header alone; each Append adds one entry with its path
        // and its UTF-8 byte length.
        TextConfigContainerEx index = new TextConfigContainerEx(new MemoryStream(Encoding.UTF8.GetBytes("<Version>1.0.0</Version>\n")));
        MemoryStream data = new MemoryStream();
        foreach (KeyValuePair<string, string> entry in entries)
        {
            byte[] content = Encoding.UTF8.GetBytes(entry.Value);
            index.Append(new TextLineEx(entry.Key, content.Length), false);
            data.Write(content, 0, content.Length);
        }
        index.Save(indexFile);
        byte[] indexBytes = File.ReadAllBytes(indexFile);
        File.Delete(indexFile);
        byte[] md5 = MD5.Create().ComputeHash(data.ToArray());
        MemoryStream pack = new MemoryStream();
        pack.Write(md5, 0, md5.Length);
        // The index length is a four-byte BitConverter integer, so it uses the machine's byte
        // order.
        pack.Write(BitConverter.GetBytes(indexBytes.Length), 0, 4);
        pack.Write(indexBytes, 0, indexBytes.Length);
        data.WriteTo(pack);
        Bytes = pack.ToArray();
        // Lowercase hex without dashes, the form Line puts in the MD5 tag.
        Md5 = BitConverter.ToString(md5).Replace("-", "").ToLowerInvariant();
        PackSize = data.Length;
        DecodeSize = indexBytes.Length;
    }

    public static KeyValuePair<string, string> Entry(string path, string text)
    {
        return new KeyValuePair<string, string>(path, text);
    }

    // The pack's line in version.ini.
    public string Line(string name, string version, string extra = "")
    {
        // extra is inserted verbatim between the Version and MD5 tags.
        return "<PackName>" + name + "</PackName><Version>" + version + "</Version>" + extra + "<MD5>" + Md5 + "</MD5><PackSize>" + PackSize + "</PackSize><DecodeSize>" + DecodeSize + "</DecodeSize>";
    }
}
