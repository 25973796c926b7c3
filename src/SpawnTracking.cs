/*
 * A Harmony patch on ZNetView.Awake marks views that awoke with no preset m_initZDO and that are
 * valid, owned and on the server. IsNew then reports them.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SeasonalSLSBridge;

[HarmonyPatch(typeof(ZNetView),nameof(ZNetView.Awake))]
internal static class SpawnTracking
{
    /// <summary>
    /// A weak table lets marked views be collected normally.
    /// </summary>
    private static readonly ConditionalWeakTable<ZNetView, object> NewViews = new();
    [HarmonyPriority(Priority.First)]
    private static void Prefix(out bool __state)=>__state=ZNetView.m_initZDO==null;
    private static void Postfix(ZNetView __instance,bool __state)
    {
        if(__state&&__instance!=null&&__instance.IsValid()&&__instance.IsOwner()&&ZNet.instance!=null&&ZNet.instance.IsServer())
            NewViews.GetValue(__instance,_=>new object());
    }
    internal static bool IsNew(ZNetView? view)=>view!=null&&NewViews.TryGetValue(view,out _);
}
