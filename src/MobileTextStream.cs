/*
 * Static helpers that write, read and delete text files named by joining a directory and a file
 * name with "//"; both writing methods swallow every exception, so their failures are silent.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System;
public class MobileTextStream
{
	// 新建一个文件
	// path - 保存路径
	// name - 文件名
	// info - 文件内容
	public static void CreateFile(string path, string name, string info, bool createNew = true)
	{
		try
		{
            // Only this overload creates a missing directory; the list overload expects it to
            // exist.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            StreamWriter sw = null;
			FileInfo t = new FileInfo(path + "//" + name);
            // createNew true replaces any existing file; false appends the line to an existing
            // file or creates it.
            if (createNew)
            {
                sw = t.CreateText();
            }
            else
            {
                if (!t.Exists)
                {
                    sw = t.CreateText();
                }
                else
                {
                    sw = new StreamWriter(path + "//" + name, true);
                }
            }
			
			sw.WriteLine(info);
			sw.Close();
			sw.Dispose();
		}
		catch (Exception)
		{
            
		}
	}
    // 新建一个文件
    // path - 保存路径
    // name - 文件名
    // info - 文件内容
    public static void CreateFile(string path, string name, List<string> info)
    {
        try
        {
            StreamWriter sw;
            FileInfo t = new FileInfo(path + "//" + name);
            // Always overwrites, writing one line per list element.
            sw = t.CreateText();

            for (int i = 0, c = info.Count; i < c; i++)
            {
                sw.WriteLine(info[i]);
            }
            
            sw.Close();
            sw.Dispose();
        }
        catch (Exception)
        {

        }
    }
    // 读取文件
    // path - 保存的路径
    // name - 文件名
    public static ArrayList LoadFile(string path, string name)
    {
        StreamReader sr = null;
        try
        {
            // A file that cannot be opened yields null rather than an exception.
            sr = File.OpenText(path + "//" + name);
        }
        catch (Exception)
        {
          
            return null;
        }
        string line;
        ArrayList arrlist = new ArrayList();
        // ReadLine drops line endings, so each entry is one line's text; an empty file gives an
        // empty list.
        while ((line = sr.ReadLine()) != null)
        {
            arrlist.Add(line);            
        }
        sr.Close();
        sr.Dispose();
        return arrlist;
    }
    // 删除文件
    // path - 文件所在的路径
    // name - 文件名
    public static void DeleteFile(string path, string name)
    {
        // Nothing here catches exceptions, so they reach the caller.
        File.Delete(path + "//" + name);
    }
}
