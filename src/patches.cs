/*
 * Tags creatures with a birth season and shows it on their names and HUD. When a new creature
 * wakes and this peer has authority, the season is stored once on its network object, and a
 * delayed roll may be started if the API is ready and the creature is not yet processed. Hover
 * names and HUD name icons both read that stored season later. The icon system must be initialized
 * before HUD attachment. It caches one sprite per season, and each label gets a component that
 * places the icon after the last visible character. Shutdown releases every active icon and cached
 * texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using HarmonyLib;
using TMPro;
namespace SeasonalSLSBridge {
[HarmonyPatch(typeof(Character), "Awake")]
internal static class CharacterAwakePatch {
 /// <summary>
 /// Bails out unless the plugin exists, this peer owns the object, the spawn is new and the
 /// creature is eligible. A season already on the object wins, so the birth season is written once.
 /// If no current season is available, nothing is stored or rolled. Position and prefab name are
 /// captured now for the delayed roll.
 /// </summary>
 static void Postfix(Character __instance){ var p=Plugin.Instance; if(p==null||!Plugin.HasAuthority(__instance,out var z)||!SpawnTracking.IsNew(__instance.GetComponent<ZNetView>())||!p.Eligible(__instance))return; var s=z.GetString("BrameRio.SeasonalSLSBridge.season",""); if(string.IsNullOrEmpty(s)){s=Plugin.GetSeason();if(s==null)return;z.Set("BrameRio.SeasonalSLSBridge.season",s);} if(p.ApiReady&&!z.GetBool("BrameRio.SeasonalSLSBridge.processed",false))p.StartCoroutine(p.RollAfterDelay(__instance,s,__instance.transform.position,Utils.GetPrefabName(__instance.gameObject)));
}}
[HarmonyPatch(typeof(Character),"GetHoverName")]
internal static class CharacterHoverNamePatch {
 /// <summary>
 /// Runs last and after the named mod's patch, so the title is appended to the final name text.
 /// Players and empty names are left unchanged.
 /// </summary>
 [HarmonyPriority(Priority.Last)][HarmonyAfter("MidnightsFX.StarLevelSystem")]
 static void Postfix(Character __instance,ref string __result){ if(__instance==null||__instance.IsPlayer()||string.IsNullOrEmpty(__result))return; var z=__instance.GetComponent<ZNetView>();if(z==null||!z.IsValid())return; if(Plugin.Instance!=null&&Plugin.Instance.ShowSeasonTitle.Value)__result=SeasonalPolicy.AppendTitle(__result,z.GetZDO().GetString("BrameRio.SeasonalSLSBridge.season","")); }
}
internal static class SeasonalDefaults {
 /// <summary>
 /// Gives one modifier per known season and null for any other string.
 /// </summary>
 internal static string FallbackModifier(string season){switch(season){case"winter":return"Big";case"spring":return"Fast";case"summer":return"ResistFire";case"autumn":return"Alert";default:return null;}}
 internal static Dictionary<string,float> ForSeason(string season){
  // Every category starts at zero, so an unknown season yields a dictionary of all zeros.
  var v=SeasonalPolicy.Categories.Keys.ToDictionary(n=>n,n=>0f);
  // The chained assignment sets all three physical resistances to 10.
  switch(season){case"winter":v["Frost"]=95f;v["ResistFrost"]=25f;v["Big"]=25f;v["StaminaDrain"]=15f;v["ResistPierce"]=v["ResistSlash"]=v["ResistBlunt"]=10f;v["EitrDrain"]=5f;break;
  case"spring":v["Poison"]=65f;v["ElementalChaos"]=25f;v["PoisonNova"]=20f;v["ResistPoison"]=15f;v["Fast"]=20f;v["Evolving"]=10f;v["Splitter"]=5f;break;
  case"summer":v["Fire"]=70f;v["FireNova"]=20f;v["ResistFire"]=20f;v["Lightning"]=15f;v["Fast"]=15f;v["Brutal"]=10f;v["Big"]=10f;break;
  case"autumn":v["Lightning"]=40f;v["Poison"]=30f;v["ElementalChaos"]=20f;v["SoulEater"]=15f;v["ResistSpirit"]=10f;v["Alert"]=15f;v["ResistPoison"]=10f;v["Big"]=5f;break;}
  return v;
 }
}
internal static class SeasonalIconSystem {
 /// <summary>
 /// Failed loads are stored as null, so a missing or bad icon is tried only once, not every frame.
 /// </summary>
 static readonly Dictionary<string,Sprite> Sprites=new Dictionary<string,Sprite>(StringComparer.Ordinal);
 /// <summary>
 /// Deduplicates warnings. Together with the check in Warn, at most 20 distinct messages are shown.
 /// </summary>
 static readonly HashSet<string> Reported=new HashSet<string>();
 /// <summary>
 /// The reflected name field is re-fetched whenever the HUD data's runtime type differs from the
 /// cached field's declaring type.
 /// </summary>
 static Plugin _plugin;static string _root;static System.Reflection.FieldInfo _nameField;
 internal static bool Ready{get;private set;}
 internal static bool Enabled{get{return Ready&&_plugin!=null&&_plugin.ShowSeasonIcon.Value;}}
 /// <summary>
 /// Clamped so a config value of 80 renders at 64. This reads _plugin, so callers check Enabled
 /// first.
 /// </summary>
 internal static float Size{get{return Mathf.Clamp(_plugin.SeasonIconSize.Value,12,64);}}
 internal static float Spacing{get{return Mathf.Clamp(_plugin.SeasonIconSpacing.Value,0,16);}}
 /// <summary>
 /// With a null graphics device, Ready stays false and no textures or UI objects are ever created.
 /// </summary>
 internal static void Initialize(Plugin plugin){_plugin=plugin;Ready=SystemInfo.graphicsDeviceType!=GraphicsDeviceType.Null;_root=Path.Combine(Path.GetDirectoryName(plugin.Info.Location),"SeasonalIcons");}
 internal static void Warn(string message){if(Reported.Count<20&&Reported.Add(message))_plugin?.VisualWarning("Season icons: "+message);}
 /// <summary>
 /// Reuses an existing icon component on the label instead of adding a second one. Any failure,
 /// including a missing field, becomes a capped warning.
 /// </summary>
 internal static void Attach(Character creature,System.Collections.IDictionary huds){ if(!Ready||creature==null||creature.IsPlayer()||huds==null)return; try{ var hud=huds[creature];if(hud==null)return;if(_nameField==null||_nameField.DeclaringType!=hud.GetType())_nameField=AccessTools.Field(hud.GetType(),"m_name");if(_nameField==null)throw new MissingFieldException("EnemyHud.HudData.m_name");var name=_nameField.GetValue(hud)as TMP_Text;if(name==null)return;(name.GetComponent<SeasonalNameIcon>()??name.gameObject.AddComponent<SeasonalNameIcon>()).Bind(creature,name);}catch(Exception ex){Warn("Cannot attach to creature name: "+ex.GetBaseException().Message);}} 
 /// <summary>
 /// Returns the stored season only when the policy knows a title for it, so empty or unknown values
 /// give null.
 /// </summary>
 internal static string BirthSeason(Character creature){if(creature==null||creature.IsPlayer())return null;var z=creature.GetComponent<ZNetView>();if(z==null||!z.IsValid())return null;var season=z.GetZDO()?.GetString("BrameRio.SeasonalSLSBridge.season","");return SeasonalPolicy.Title(season)==null?null:season;}
 /// <summary>
 /// The file size is checked before reading. On any failure, partly created objects are destroyed
 /// and null is cached. The sprite is centre-pivoted at 128 pixels per unit.
 /// </summary>
 internal static Sprite LoadSprite(string season){ if(!Ready||SeasonalPolicy.Title(season)==null)return null;Sprite sprite;if(Sprites.TryGetValue(season,out sprite))return sprite;Texture2D texture=null;Sprite created=null;try{var path=Path.Combine(_root,season+".png");var info=new FileInfo(path);if(!info.Exists)throw new FileNotFoundException("Missing icon: "+path);if(info.Length>4*1024*1024)throw new InvalidDataException("Icon exceeds 4 MiB: "+path);var bytes=VisualFiles.ReadEditedPng(path,null,2048);texture=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(texture,bytes,true))throw new InvalidDataException("Cannot decode icon: "+path);texture.name="SSB_SeasonIcon_"+season;texture.hideFlags=HideFlags.DontSave;texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;created=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),128f);created.name=texture.name;created.hideFlags=HideFlags.DontSave;Sprites[season]=created;return created;}catch(Exception ex){if(created!=null)UnityEngine.Object.Destroy(created);if(texture!=null)UnityEngine.Object.Destroy(texture);Sprites[season]=null;Warn(ex.GetBaseException().Message);return null;}}
 /// <summary>
 /// Iterates over a copy because Release removes each icon from Active.
 /// </summary>
 internal static void Shutdown(){Ready=false;foreach(var icon in new List<SeasonalNameIcon>(SeasonalNameIcon.Active)){if(icon==null)continue;icon.Release();UnityEngine.Object.Destroy(icon);}foreach(var sprite in Sprites.Values){if(sprite!=null){UnityEngine.Object.Destroy(sprite.texture);UnityEngine.Object.Destroy(sprite);}}Sprites.Clear();Reported.Clear();_nameField=null;_root=null;_plugin=null;}
}
/// <summary>
/// The very late execution order lets LateUpdate see label text after other scripts have changed
/// it.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class SeasonalNameIcon : MonoBehaviour {
 internal static readonly HashSet<SeasonalNameIcon> Active=new HashSet<SeasonalNameIcon>();
 Character _creature;TMP_Text _label;Image _image;RectTransform _rect;string _lastText;
 /// <summary>
 /// Rebinding the same label only updates the creature. A new label moves the pre-render
 /// subscription, so Place runs on every mesh rebuild.
 /// </summary>
 internal void Bind(Character creature,TMP_Text label){_creature=creature;if(_label==label)return;if(_label!=null)_label.OnPreRenderText-=Place;_label=label;_label.OnPreRenderText+=Place;_lastText=null;Active.Add(this);}
 void LateUpdate(){try{Refresh();}catch(Exception ex){Hide();SeasonalIconSystem.Warn("Name layout: "+ex.GetBaseException().Message);}}
 /// <summary>
 /// The icon child is created lazily and ignored by layout groups. The mesh is rebuilt when the
 /// text changed, so textInfo is current before placing.
 /// </summary>
 internal void Refresh(){ if(!SeasonalIconSystem.Enabled||_label==null||!_label.isActiveAndEnabled||string.IsNullOrEmpty(_label.text)){Hide();return;}var season=SeasonalIconSystem.BirthSeason(_creature);var sprite=season==null?null:SeasonalIconSystem.LoadSprite(season);if(sprite==null){Hide();return;}if(_image==null){var go=new GameObject("SSB_SeasonIcon",typeof(RectTransform));go.hideFlags=HideFlags.DontSave;_rect=go.GetComponent<RectTransform>();_rect.SetParent(_label.transform,false);_rect.localScale=Vector3.one;_rect.localRotation=Quaternion.identity;_rect.pivot=new Vector2(.5f,.5f);_image=go.AddComponent<Image>();_image.raycastTarget=false;_image.preserveAspect=true;go.AddComponent<LayoutElement>().ignoreLayout=true;}_image.sprite=sprite;_display=true;if(_lastText!=_label.text||_label.havePropertiesChanged){_lastText=_label.text;_label.ForceMeshUpdate();}Place(_label.textInfo);}
 /// <summary>
 /// Gates Place from text rebuilds, so a hidden icon is not re-enabled until Refresh approves it.
 /// </summary>
 bool _display;
 /// <summary>
 /// Walks back from the last character to the last visible one, skipping trailing spaces. Anchoring
 /// at the label's pivot puts the icon in the text's local coordinates. Example: right edge 100,
 /// spacing 4 and size 24 put the icon centre at 116. Its alpha follows the label's fade.
 /// </summary>
 void Place(TMP_TextInfo info){ if(_image==null)return;if(!_display||!SeasonalIconSystem.Enabled||_label==null||!_label.isActiveAndEnabled||info==null||info.characterInfo==null){Hide();return;}var index=Math.Min(info.characterCount,info.characterInfo.Length)-1;while(index>=0&&!info.characterInfo[index].isVisible)index--;if(index<0){Hide();return;}var ch=info.characterInfo[index];var x=Math.Max(ch.topRight.x,ch.xAdvance);var y=(ch.ascender+ch.descender)*.5f;if(float.IsNaN(x)||float.IsInfinity(x)||float.IsNaN(y)||float.IsInfinity(y)){Hide();return;}var size=SeasonalIconSystem.Size;_rect.anchorMin=_rect.anchorMax=_label.rectTransform.pivot;_rect.sizeDelta=new Vector2(size,size);_rect.anchoredPosition=new Vector2(x+SeasonalIconSystem.Spacing+size*.5f,y);_image.color=new Color(1f,1f,1f,_label.color.a);_image.enabled=true;}
 void Hide(){_display=false;if(_image!=null)_image.enabled=false;}
 void OnDisable(){Hide();_lastText=null;}
 /// <summary>
 /// Clears every reference and leaves the Active set. Calling it again only repeats the removals.
 /// </summary>
 internal void Release(){if(_label!=null)_label.OnPreRenderText-=Place;if(_image!=null){Hide();UnityEngine.Object.Destroy(_image.gameObject);}_image=null;_rect=null;_label=null;_creature=null;Active.Remove(this);}
 void OnDestroy(){Release();}
}
[HarmonyPatch(typeof(EnemyHud),"ShowHud")]
internal static class SeasonalIconHudPatch {
 /// <summary>
 /// Harmony injects the first argument, which is the creature, and the HUD's private dictionary of
 /// HUD data.
 /// </summary>
 [HarmonyPriority(Priority.Last)]
 static void Postfix(Character __0,System.Collections.IDictionary ___m_huds){SeasonalIconSystem.Attach(__0,___m_huds);}
}
}
