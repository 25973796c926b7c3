using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SeasonalSLSBridge;

/// <summary>
/// Puts the catalog's edited textures and colours for a creature's seasonal modifier on its
/// materials. Each PNG is decoded once, and the decoded textures stay under one memory budget.
/// </summary>
internal sealed class SeasonalVisuals
{
    private const long TextureBudget=256L*1024*1024;
    private const int MaxDimension=4096;
    private readonly Plugin _plugin;
    private readonly VisualCatalog _catalog;
    private readonly string _root;
    /// <summary>
    /// Keyed by file and colour space; null for a file that is missing or unedited.
    /// </summary>
    private readonly Dictionary<string,Texture2D?> _textures=new(StringComparer.Ordinal);
    private long _textureBytes;
    private SeasonalVisuals(Plugin plugin,VisualCatalog catalog,string root){_plugin=plugin;_catalog=catalog;_root=root;}

    /// <summary>
    /// Null when there is no catalog or it cannot be read; a read error is warned and leaves the
    /// visuals off.
    /// </summary>
    internal static SeasonalVisuals? Load(Plugin plugin)
    {
        var root=Path.Combine(Path.GetDirectoryName(plugin.Info.Location)!,"SeasonalVisuals");
        var path=Path.Combine(root,"catalog.tsv");
        if(!File.Exists(path))return null;
        try{return new SeasonalVisuals(plugin,VisualCatalog.Read(path),root);}
        catch(Exception e){plugin.VisualWarning("Seasonal visuals off: "+e.GetBaseException().Message);return null;}
    }

    /// <summary>
    /// The first (modifier, scope) with an edited file for any slot wins, and only its files apply.
    /// </summary>
    internal void Apply(Character creature,string season,string prefab,bool balrondVariants)
    {
        try
        {
            var slots=_catalog.Find(prefab,balrondVariants);
            if(slots.Count==0||!SlsApi.TryGetModifiers(creature,out var modifiers))return;
            foreach(var variant in VisualCatalog.CandidateVariants(season,modifiers))
            {
                var edited=false;
                foreach(var slot in slots)edited|=TryApply(creature,slot,Path.Combine(variant.Value,variant.Key,slot.Folder,slot.File));
                if(edited)return;
            }
        }
        catch(Exception e){_plugin.VisualWarning("Seasonal visuals for "+prefab+": "+e.GetBaseException().Message);}
    }

    /// <summary>
    /// True when the file is an edit, even if it is invalid or no material takes it.
    /// </summary>
    private bool TryApply(Character creature,VisualSlot slot,string file)
    {
        var path=Path.Combine(_root,file);
        try
        {
            float[]? color=null;Texture2D? texture=null;
            if(slot.IsColor?(color=VisualFiles.ReadEditedColor(path,slot.VanillaHash))==null:(texture=LoadTexture(path,file,slot))==null)return false;
            var material=FindMaterial(creature,slot);
            if(material==null)_plugin.VisualWarning($"Seasonal visuals: no material '{slot.Material}' at {slot.RendererPath}[{slot.Slot}] on {slot.Prefab}");
            else if(color!=null)material.SetColor(slot.Property,new Color(color[0],color[1],color[2],color[3]));
            else material.SetTexture(slot.Property,texture!);
        }
        catch(Exception e){_plugin.VisualWarning("Seasonal visuals: "+e.GetBaseException().Message);}
        return true;
    }

    private Texture2D? LoadTexture(string path,string file,VisualSlot slot)
    {
        var key=path+(slot.Linear?"|linear":"");
        if(_textures.TryGetValue(key,out var texture))return texture;
        var bytes=VisualFiles.ReadEditedPng(path,slot.VanillaHash,MaxDimension);
        if(bytes!=null)
        {
            var estimate=VisualFiles.EstimatedTextureBytes(bytes);
            if(_textureBytes+estimate>TextureBudget)throw new InvalidDataException("Texture memory budget exceeded by "+path);
            texture=new Texture2D(2,2,TextureFormat.RGBA32,true,slot.Linear);
            if(!ImageConversion.LoadImage(texture,bytes,true)){UnityEngine.Object.Destroy(texture);throw new InvalidDataException("Cannot decode "+path);}
            texture.name=file.Replace('\\','/');
            _textureBytes+=estimate;
        }
        return _textures[key]=texture;
    }

    private static Material? FindMaterial(Character creature,VisualSlot slot)
    {
        var target=creature.transform.Find(slot.RendererPath);
        var renderer=target==null?null:target.GetComponent<Renderer>();
        var materials=renderer==null?null:renderer.materials;
        return materials!=null&&slot.Slot<materials.Length&&materials[slot.Slot]!=null&&materials[slot.Slot].name.StartsWith(slot.Material,StringComparison.Ordinal)?materials[slot.Slot]:null;
    }

    internal void Dispose(){foreach(var texture in _textures.Values)if(texture!=null)UnityEngine.Object.Destroy(texture);_textures.Clear();_textureBytes=0;}
}
