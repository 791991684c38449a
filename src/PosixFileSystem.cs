/*
 * Answers file-system queries through System.IO, and reads and writes extended attributes through
 * the setxattr and getxattr entry points in MonoPosixHelper. Most methods catch exceptions and
 * return false, null or an empty array instead of throwing; TryWriteAllBytes catches only
 * IOException. Extended-attribute calls are made only when the platform reports Unix or MacOSX,
 * and attribute values travel as UTF-8.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public class PosixFileSystem : FileSystemBase 
{
    [DllImport("MonoPosixHelper", EntryPoint = "Mono_Posix_Syscall_setxattr", SetLastError = true)]
    private static extern long Mono_Posix_Syscall_setxattr(string path, string name, byte[] value, ulong size, long flags);

    [DllImport("MonoPosixHelper", EntryPoint = "Mono_Posix_Syscall_getxattr", SetLastError = true)]
    public static extern long Mono_Posix_Syscall_getxattr(string path, string name, byte[] value, ulong size);

    public PosixFileSystem()   
    {
    }

    public Stream OpenRead(string path)
    {
        return File.OpenRead(path);
    }

    /// <summary>
    /// Only IOException is caught. Other exceptions, such as UnauthorizedAccessException, propagate
    /// to the caller.
    /// </summary>
    public bool TryWriteAllBytes(string path, byte[] data)
    {
        try
        {
            File.WriteAllBytes(path, data);
            
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public bool IsDirectory(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool IsFile(string path)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            // Any entry whose attributes lack the Directory, Device and Offline flags counts as a
            // file.
            return IsRegularFile(attributes);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public string[] ListEntries(string path)
    {
        try
        {
            // Lists the paths of both files and subdirectories. A missing or unreadable directory
            // gives an empty array.
            var entries = new List<string>(Directory.EnumerateFileSystemEntries(path));
            return entries.ToArray();
        }
        catch (Exception)
        {
        }

        return new string[] { };
    }

    public virtual bool TrySetExtendedAttribute(string path, string name, string value)
    {
        try
        {
            var platform = Environment.OSVersion.Platform;

            // On any other platform the method returns false without calling native code.
            if ((platform == PlatformID.Unix) || (platform == PlatformID.MacOSX))
            {
                return NativeApplySetExtendedAttribute(path, name, value);
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    public virtual string GetExtendedAttribute(string path, string name)
    {
        try
        {
            var platform = Environment.OSVersion.Platform;

            if ((platform == PlatformID.Unix) || (platform == PlatformID.MacOSX))
            {
                return NativeApplyGetExtendedAttribute(path, name);
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    private bool NativeApplySetExtendedAttribute(string path, string name, string value)
    {            
        byte[] valueBytes = System.Text.Encoding.UTF8.GetBytes(value);

        // Flags of 0 ask setxattr to create the attribute or replace an existing one, and a return
        // value of 0 means success.
        long set = Mono_Posix_Syscall_setxattr(path, name, valueBytes, (ulong)valueBytes.Length, 0);
        
        return set == 0;
    }

    private string NativeApplyGetExtendedAttribute(string path, string name)
    {
        // A null buffer with size 0 asks only for the value's length. A negative result means the
        // attribute is missing or cannot be read.
        long size = Mono_Posix_Syscall_getxattr(path, name, null, 0);

        if (size >= 0)
        {
            byte[] value = new byte[size];

            // The second call must return exactly the probed size. If the value changed length
            // between the two calls, the method returns null.
            if (Mono_Posix_Syscall_getxattr(path, name, value, (ulong)size) == size)
            {
                try
                {
                    return System.Text.Encoding.UTF8.GetString(value);
                }
                catch (ArgumentException)
                {
                }
            }
        }

        return null;
    }

    private bool IsRegularFile(FileAttributes attributes)
    {
        if ((attributes & FileAttributes.Directory) != 0)
        {
            return false;
        }

        if ((attributes & FileAttributes.Device) != 0)
        {
            return false;
        }

        if ((attributes & FileAttributes.Offline) != 0)
        {
            return false;
        }

        return true;
    }
}
