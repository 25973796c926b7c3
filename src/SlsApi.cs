/*
 * Connects to the StarLevelSystem assembly at run time through reflection. SlsContract checks that
 * the four required public static methods exist with exact signatures before SlsApi turns them
 * into typed delegates. TryGetModifiers and TryAdd work only after a successful Bind; until then
 * the delegates are null and both return false. VersionWarning reports a version that is accepted
 * but is not in the verified list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SeasonalSLSBridge;

internal static class SlsApi
{
    /// <summary>
    /// These delegates are filled together by Bind and cleared together by Reset, so they are
    /// either all set or all null.
    /// </summary>
    private static Func<bool>? _available;
    private static Func<int,List<string>?>? _possible;
    private static Func<Character,Dictionary<string,int>?>? _modifiers;
    private static Func<Character,string,int,bool,bool>? _add;
    internal static bool VersionWarning{get;private set;}
    internal static bool Validate(out string reason)
    {
        // Finds the already-loaded assembly by its simple name. If it is absent, a null type and
        // version reach Bind, and the contract check rejects them.
        var assembly=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a=>a.GetName().Name=="StarLevelSystem");
        return Bind(assembly?.GetType("StarLevelSystem.API"),assembly?.GetName().Version,out reason);
    }
    internal static bool Bind(Type? api,Version? version,out string reason)
    {
        // Resetting first means a failed rebind leaves no delegates from an earlier successful
        // bind.
        Reset();
        if(!SlsContract.Validate(api,typeof(Character),version,out reason))return false;
        try
        {
            // The property getter is bound by its accessor name because CreateDelegate needs a
            // MethodInfo. The contract check has already confirmed each method exists, so the
            // null-forgiving lookups are expected to succeed.
            _available=(Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),api!.GetMethod("get_IsAvailable",Type.EmptyTypes)!);
            _possible=(Func<int,List<string>?>)Delegate.CreateDelegate(typeof(Func<int,List<string>?>),api.GetMethod("GetPossibleModifiers",new[]{typeof(int)})!);
            _modifiers=(Func<Character,Dictionary<string,int>?>)Delegate.CreateDelegate(typeof(Func<Character,Dictionary<string,int>?>),api.GetMethod("GetCreaturesModifiers",new[]{typeof(Character)})!);
            _add=(Func<Character,string,int,bool,bool>)Delegate.CreateDelegate(typeof(Func<Character,string,int,bool,bool>),api.GetMethod("AddModifierToTargetCreature",new[]{typeof(Character),typeof(string),typeof(int),typeof(bool)})!);
            VersionWarning=!SlsContract.IsVerified(version);
            return true;
        }
        catch(Exception e){Reset();reason="SLS integration disabled: cannot bind required API: "+e.GetBaseException().Message;return false;}
    }
    internal static void Reset(){_available=null;_possible=null;_modifiers=null;_add=null;VersionWarning=false;}
    internal static bool TryGetModifiers(Character creature,out Dictionary<string,int>? modifiers)
    {
        modifiers=null;
        // Returns false while unbound or while SLS reports itself unavailable; modifiers then
        // stays null.
        if(_available==null||!_available())return false;
        modifiers=_modifiers!(creature);
        return modifiers!=null;
    }
    internal static bool TryAdd(Character creature,string modifier,out string detail)
    {
        detail="No authority or unsupported modifier.";
        // Returns false with the default detail when any plugin gate fails or the modifier has no
        // entry in SeasonalPolicy.Categories. That entry supplies the category type used below.
        if(_add==null||Plugin.Instance==null||!Plugin.Instance.ApiReady||!Plugin.HasAuthority(creature,out _)||!Plugin.Instance.Eligible(creature)||
           !SeasonalPolicy.Categories.TryGetValue(modifier,out var type))return false;
        try
        {
            if(!_available!()){detail="API unavailable.";return false;}
            var names=_possible!(type);
            // The modifier must be among the names SLS lists for its category, compared ordinally.
            if(names==null||!names.Contains(modifier,StringComparer.Ordinal))
                {detail=$"Not configured in SLS category {type}.";return false;}
            var existing=_modifiers!(creature);
            if(existing==null){detail="Creature modifier state unavailable.";return false;}
            // An existing modifier counts as success, so repeated calls do not add it a second
            // time.
            if(existing.ContainsKey(modifier)){detail="Modifier already present; retained without adding another.";return true;}
            var ok=_add(creature,modifier,type,true);
            detail=ok?"Accepted by SLS.":"SLS returned false.";
            return ok;
        }
        catch(Exception e){detail=e.GetBaseException().Message;return false;}
    }
}

internal static class SlsContract
{
    /// <summary>
    /// Only these exact four-part versions are treated as verified. A null version is never
    /// verified.
    /// </summary>
    internal static bool IsVerified(Version? version)=>version!=null&&(version==new Version(1,14,0,0)||version==new Version(1,15,0,0)||version==new Version(1,16,0,0)||version==new Version(1,17,0,0)||version==new Version(1,18,0,0)||version==new Version(1,18,1,0)||version==new Version(1,18,2,0));
    internal static bool Validate(Type? api,Type character,Version? version,out string reason)
    {
        // Rejects only known versions below 1.14.0. A null version skips this check and goes on to
        // the signature checks.
        if(version!=null&&version<new Version(1,14,0,0)){reason="SLS integration disabled: minimum supported version is 1.14.0; found "+version+".";return false;}
        try
        {
            if(api==null||character==null)throw new InvalidOperationException("Public SLS API or Character type is missing.");
            Require(api,"get_IsAvailable",typeof(bool));
            Require(api,"GetPossibleModifiers",typeof(List<string>),typeof(int));
            Require(api,"GetCreaturesModifiers",typeof(Dictionary<string,int>),character);
            Require(api,"AddModifierToTargetCreature",typeof(bool),character,typeof(string),typeof(int),typeof(bool));
        }
        catch(Exception e){reason=$"SLS API disabled: incompatible contract for {version}: "+e.Message;return false;}
        // An unverified but matching version still returns true; only the reason text differs.
        reason=IsVerified(version)?$"SLS {version} verified API; server + ZDO owner only.":$"SLS {version?.ToString()??"(unknown version)"} has not been tested with this bridge. Required API signatures match; integration enabled. Update the bridge if behavior changes.";
        return true;
    }
    private static void Require(Type api,string name,Type result,params Type[] parameters)
    {
        // DeclaredOnly with public static flags and an exact parameter list excludes inherited and
        // instance methods. The return type and parameter types must match exactly, and generic
        // methods are refused.
        var method=api.GetMethod(name,BindingFlags.Public|BindingFlags.Static|BindingFlags.DeclaredOnly,null,parameters,null);
        if(method==null||method.IsGenericMethod||method.ReturnType!=result||!method.GetParameters().Select(p=>p.ParameterType).SequenceEqual(parameters))
            throw new InvalidOperationException("Missing exact public static signature: "+name);
    }
}
