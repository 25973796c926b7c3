/*
 * Loads player-edited texture and colour files for the catalog. Each reader returns null when the
 * file is missing or its SHA-256 matches the vanilla hash, so only changed files are used. Changed
 * files are checked for size and format and throw on failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace SeasonalSLSBridge;

internal static class VisualFiles
{
    internal static byte[]? ReadEditedPng(string path,string vanillaHash,int maxDimension)
    {
        var info=new FileInfo(path);
        if(!info.Exists)return null;
        if(info.Length>64*1024*1024)throw new InvalidDataException("Visual PNG exceeds 64 MiB: "+path);
        var bytes=File.ReadAllBytes(path);
        // The hash is compared before format validation, so a file matching the vanilla hash is
        // never validated.
        using(var sha=SHA256.Create())if(string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",""),vanillaHash,StringComparison.OrdinalIgnoreCase))return null;
        // Checks the eight-byte PNG signature, then reads the width and height from the header at
        // offsets 16 and 20. Both must be between 1 and maxDimension.
        if(bytes.Length<24||bytes[0]!=0x89||bytes[1]!=0x50||bytes[2]!=0x4E||bytes[3]!=0x47||bytes[4]!=13||bytes[5]!=10||bytes[6]!=26||bytes[7]!=10||
           Dimension(bytes,16)<1||Dimension(bytes,20)<1||Dimension(bytes,16)>maxDimension||Dimension(bytes,20)>maxDimension)
            throw new InvalidDataException("Invalid visual PNG or dimensions exceed "+maxDimension+": "+path);
        return bytes;
    }
    internal static float[]? ReadEditedColor(string path,string vanillaHash)
    {
        var info=new FileInfo(path);
        if(!info.Exists)return null;
        if(info.Length>1024)throw new InvalidDataException("Color file exceeds 1 KiB: "+path);
        var bytes=File.ReadAllBytes(path);
        using(var sha=SHA256.Create())if(string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",""),vanillaHash,StringComparison.OrdinalIgnoreCase))return null;
        // Strips a UTF-8 byte order mark and splits on any whitespace; a null separator array
        // means whitespace.
        var parts=System.Text.Encoding.UTF8.GetString(bytes).Trim('\uFEFF').Split(default(char[])!,StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length!=4)throw new InvalidDataException("Expected four RGBA numbers: "+path);
        var v=new float[4];for(var i=0;i<4;i++)if(!float.TryParse(parts[i],NumberStyles.Float,CultureInfo.InvariantCulture,out v[i])||
            float.IsNaN(v[i])||float.IsInfinity(v[i])||v[i]<0||v[i]>(i==3?1:64))
            throw new InvalidDataException("RGBA requires finite RGB 0..64 and alpha 0..1: "+path);
        return v;
    }
    /// <summary>
    /// Reads four bytes as a big-endian unsigned integer.
    /// </summary>
    private static uint Dimension(byte[] b,int i)=>((uint)b[i]<<24)|((uint)b[i+1]<<16)|((uint)b[i+2]<<8)|b[i+3];
    /// <summary>
    /// Width times height times 16, divided by 3. For 1024 by 1024 that gives 5,592,405.
    /// </summary>
    internal static long EstimatedTextureBytes(byte[] b)=>(long)((ulong)Dimension(b,16)*Dimension(b,20)*4*4)/3;
}
