/*
 * Turns off the camera-fade shader keyword on landmine and disguise meshes while the orbit camera
 * is zoomed close, and turns it back on once the camera moves out. The two patches attach this
 * component to world items and held equipment on Awake. Only the materials it disabled itself are
 * re-enabled.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

sealed class MineCameraFade:MonoBehaviour
{
    const string FadeKeyword="_CAMERAFADE_ON";
    readonly List<Material> disabledMaterials=new List<Material>();
    Renderer[] meshes;
    bool closeCamera;
    void Awake()
    {
        meshes=GetComponentsInChildren<Renderer>(true);
    }
    void LateUpdate()
    {
        // Work happens only when the close state flips, not every frame.
        bool close=FenviTec.ModActive&&CameraModuleController.CurrentModule is OrbitCameraModule orbit&&ChaosGameplay.OrbitGolferScale(orbit)<1;
        if(close==closeCamera)return;
        if(!close)
        {
            Restore();return;
        }
        closeCamera=true;
        foreach(Renderer mesh in meshes)
        {
            if(!mesh)continue;
            foreach(Material material in mesh.materials)
            {
                if(!material||!material.IsKeywordEnabled(FadeKeyword))continue;
                material.DisableKeyword(FadeKeyword);disabledMaterials.Add(material);
            }
        }
    }
    void OnDisable()
    {
        Restore();
    }
    /// <summary>
    /// Materials destroyed in the meantime are skipped; the list is then emptied so the next close
    /// pass starts fresh.
    /// </summary>
    void Restore()
    {
        foreach(Material material in disabledMaterials) if(material)material.EnableKeyword(FadeKeyword);
        disabledMaterials.Clear();closeCamera=false;
    }
    [HarmonyPatch(typeof(PhysicalItem),"Awake")]
    internal static class WorldMine
    {
        static void Postfix(PhysicalItem __instance)
        {
            // Attached only to landmines and disguise items.
            if(__instance.IsLandmine||__instance.ItemType==ItemType.Disguise)__instance.gameObject.AddComponent<MineCameraFade>();
        }
    }
    [HarmonyPatch(typeof(Equipment),"Awake")]
    internal static class HeldMine
    {
        static void Postfix(Equipment __instance)
        {
            if(__instance.Type==EquipmentType.Landmine)__instance.gameObject.AddComponent<MineCameraFade>();
        }
    }
}
