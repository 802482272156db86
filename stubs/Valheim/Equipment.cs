// Stand-in for the game's equipment visuals (VisEquipment): body model choice and the item instances attached to sockets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public ZNetView m_nViewOverride;
    public Transform m_leftHand, m_rightHand, m_helmet;
    public Transform m_backShield, m_backMelee, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;

    // The bare-skin textures the body shows where no chest or legs item paints it (shared blank assets).
    private static readonly Texture s_emptyBody = new Texture2D(2, 2) { name = "EmptyBody" }, s_emptyLegs = new Texture2D(2, 2) { name = "EmptyLegs" }, s_emptyBump = new Texture2D(2, 2) { name = "EmptyBump" };
    private Texture m_emptyBodyTexture = s_emptyBody, m_emptyLegsTexture = s_emptyLegs, m_emptyBodyBumpTexture = s_emptyBump, m_emptyLegsBumpTexture = s_emptyBump;

    private int m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_beardItem, m_hairItem;
    private int m_leftBackItem, m_rightBackItem;
    private int m_leftItemVariant, m_shoulderItemVariant, m_leftBackItemVariant;
    private int m_leftItemQuality, m_rightItemQuality;
    private int m_currentLeftItemHash, m_currentRightItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash;
    private int m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentBeardItemHash, m_currentHairItemHash;
    private int m_currentLeftBackItemHash, m_currentRightBackItemHash;
    private int m_currentLeftItemVariant, m_currentShoulderItemVariant;
    private int m_modelIndex, m_currentModelIndex;

    private GameObject m_leftItemInstance, m_rightItemInstance, m_helmetItemInstance, m_beardItemInstance, m_hairItemInstance;
    private GameObject m_leftBackItemInstance, m_rightBackItemInstance;
    private List<GameObject> m_chestItemInstances, m_legItemInstances, m_shoulderItemInstances, m_utilityItemInstances;

    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
        m_currentModelIndex = -1;
    }

    protected virtual void LateUpdate() => UpdateVisuals();

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    private void Store(string key, int value)
    {
        var zdo = Zdo;
        if (zdo != null && m_nview.IsOwner()) zdo.Set(key, value);
    }

    public void SetModel(int index)
    {
        if (m_modelIndex == index || index < 0 || index >= Math.Max(1, m_models.Length)) return;
        m_modelIndex = index;
        Store("ModelIndex", index);
    }



    public void SetLeftItem(int hash, int variant, int quality)
    {
        m_leftItem = hash; m_leftItemVariant = variant; m_leftItemQuality = quality;
        Store("LeftItem", hash); Store("LeftItemVariant", variant); Store("LeftItemQuality", quality);
    }

    public void SetRightItem(int hash, int quality)
    {
        m_rightItem = hash; m_rightItemQuality = quality;
        Store("RightItem", hash); Store("RightItemQuality", quality);
    }

    public void SetChestItem(int hash) { m_chestItem = hash; Store("ChestItem", hash); }
    public void SetLegItem(int hash) { m_legItem = hash; Store("LegItem", hash); }
    public void SetHelmetItem(int hash) { m_helmetItem = hash; Store("HelmetItem", hash); }
    public void SetShoulderItem(int hash, int variant) { m_shoulderItem = hash; m_shoulderItemVariant = variant; Store("ShoulderItem", hash); Store("ShoulderItemVariant", variant); }
    public void SetUtilityItem(int hash) { m_utilityItem = hash; Store("UtilityItem", hash); }
    public void SetBeardItem(int hash) { m_beardItem = hash; Store("BeardItem", hash); }
    public void SetHairItem(int hash) { m_hairItem = hash; Store("HairItem", hash); }


    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisuals()
    {
        var zdo = Zdo;
        if (zdo != null && !m_nview.IsOwner())
        {
            m_modelIndex = zdo.GetInt("ModelIndex", m_modelIndex);
            m_leftItem = zdo.GetInt("LeftItem", m_leftItem); m_leftItemVariant = zdo.GetInt("LeftItemVariant", m_leftItemVariant);
            m_rightItem = zdo.GetInt("RightItem", m_rightItem);
            m_chestItem = zdo.GetInt("ChestItem", m_chestItem); m_legItem = zdo.GetInt("LegItem", m_legItem);
            m_helmetItem = zdo.GetInt("HelmetItem", m_helmetItem);
            m_shoulderItem = zdo.GetInt("ShoulderItem", m_shoulderItem); m_shoulderItemVariant = zdo.GetInt("ShoulderItemVariant", m_shoulderItemVariant);
            m_utilityItem = zdo.GetInt("UtilityItem", m_utilityItem);
            m_beardItem = zdo.GetInt("BeardItem", m_beardItem); m_hairItem = zdo.GetInt("HairItem", m_hairItem);
        }
        UpdateBaseModel();
        UpdateEquipmentVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBaseModel()
    {
        if (m_models == null || m_models.Length == 0 || m_modelIndex == m_currentModelIndex) return;
        int index = Mathf.Clamp(m_modelIndex, 0, m_models.Length - 1);
        var model = m_models[index];
        if (m_bodyModel != null && model?.m_mesh != null)
        {
            m_bodyModel.sharedMesh = model.m_mesh;
            var material = m_bodyModel.sharedMaterial;
            if (material != null && model.m_baseMaterial != null && material.HasProperty("_MainTex") && model.m_baseMaterial.HasProperty("_MainTex"))
                material.SetTexture("_MainTex", model.m_baseMaterial.GetTexture("_MainTex"));
        }
        m_currentModelIndex = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        if (m_rightItem != m_currentRightItemHash || (m_rightItem != 0 && m_rightItemInstance == null))
        {
            Replace(ref m_rightItemInstance, m_rightItem, m_rightHand, 0);
            m_currentRightItemHash = m_rightItem;
        }
        if (m_leftItem != m_currentLeftItemHash || m_leftItemVariant != m_currentLeftItemVariant || (m_leftItem != 0 && m_leftItemInstance == null))
        {
            Replace(ref m_leftItemInstance, m_leftItem, m_leftHand, m_leftItemVariant);
            m_currentLeftItemHash = m_leftItem; m_currentLeftItemVariant = m_leftItemVariant;
        }
        if (m_helmetItem != m_currentHelmetItemHash) { Replace(ref m_helmetItemInstance, m_helmetItem, m_helmet, 0); m_currentHelmetItemHash = m_helmetItem; }
        if (m_hairItem != m_currentHairItemHash) { Replace(ref m_hairItemInstance, m_hairItem, m_helmet, 0); m_currentHairItemHash = m_hairItem; }
        if (m_beardItem != m_currentBeardItemHash) { Replace(ref m_beardItemInstance, m_beardItem, m_helmet, 0); m_currentBeardItemHash = m_beardItem; }
        // Nothing here sets the back items, so these stay empty, and the right one would always go
        // to m_backMelee; the game shows sheathed weapons on the back and picks the bow,
        // two-handed, atgeir or tool socket by item type.
        if (m_leftBackItem != m_currentLeftBackItemHash) { Replace(ref m_leftBackItemInstance, m_leftBackItem, m_backShield, m_leftBackItemVariant); m_currentLeftBackItemHash = m_leftBackItem; }
        if (m_rightBackItem != m_currentRightBackItemHash) { Replace(ref m_rightBackItemInstance, m_rightBackItem, m_backMelee, 0); m_currentRightBackItemHash = m_rightBackItem; }
        // Chest and leg items only copy the prefab's attach children, and the empty body textures
        // are never used; the game also sets the armour's textures on the body material, and puts
        // the empty ones back when the item is removed.
        if (m_chestItem != m_currentChestItemHash) { ReplaceAll(ref m_chestItemInstances, m_chestItem); m_currentChestItemHash = m_chestItem; }
        if (m_legItem != m_currentLegItemHash) { ReplaceAll(ref m_legItemInstances, m_legItem); m_currentLegItemHash = m_legItem; }
        if (m_shoulderItem != m_currentShoulderItemHash || m_shoulderItemVariant != m_currentShoulderItemVariant)
        {
            ReplaceAll(ref m_shoulderItemInstances, m_shoulderItem);
            m_currentShoulderItemHash = m_shoulderItem; m_currentShoulderItemVariant = m_shoulderItemVariant;
        }
        if (m_utilityItem != m_currentUtilityItemHash) { ReplaceAll(ref m_utilityItemInstances, m_utilityItem); m_currentUtilityItemHash = m_utilityItem; }
    }

    private static GameObject Prefab(int hash) => hash == 0 || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(hash);

    /// <summary>
    /// variant is ignored and only the prefab's attach child is placed, while the game's
    /// VisEquipment also applies the variant to the attached item.
    /// </summary>
    private void Replace(ref GameObject instance, int hash, Transform socket, int variant)
    {
        if (instance != null) Destroy(instance);
        instance = null;
        var prefab = Prefab(hash);
        if (prefab == null || socket == null) return;
        instance = AttachItem(prefab, socket);
    }

    private static GameObject AttachItem(GameObject prefab, Transform socket)
    {
        var attach = prefab.transform.Find("attach");
        GameObject instance = attach != null ? Instantiate(attach.gameObject, socket) : new GameObject(prefab.name);
        if (attach == null) instance.transform.SetParent(socket, false);
        instance.name = prefab.name;
        instance.transform.localPosition = attach != null ? attach.localPosition : Vector3.zero;
        instance.transform.localRotation = attach != null ? attach.localRotation : Quaternion.identity;
        instance.SetActive(true);
        return instance;
    }

    private void ReplaceAll(ref List<GameObject> instances, int hash)
    {
        if (instances != null) foreach (var go in instances) if (go != null) Destroy(go);
        instances = null;
        var prefab = Prefab(hash);
        if (prefab == null) return;
        instances = new List<GameObject>();
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            var child = prefab.transform.GetChild(i);
            if (!child.name.StartsWith("attach_skin") && !child.name.StartsWith("attach")) continue;
            var parent = m_bodyModel != null ? m_bodyModel.transform.parent : transform;
            var copy = Instantiate(child.gameObject, parent);
            copy.SetActive(true);
            instances.Add(copy);
        }
    }
}
