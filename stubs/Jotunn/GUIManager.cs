// Stand-in for Jotunn's GUIManager (Jotunn.Managers): the custom GUI root canvases and simple UI element factories.
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers;

public class GUIManager
{
    private static GUIManager instance;
    public static GUIManager Instance => instance ??= new GUIManager();
    private static GameObject front, back;
    private static int inputBlocks;
    private Font averiaSerif, averiaSerifBold;

    // The roots exist in every scene; they are made on first use and again after being destroyed.
    public static GameObject CustomGUIFront => Root(ref front, "CustomGUIFront", 1);
    // Calls nest: input stays blocked until every block is released.
    public static void BlockInput(bool state) => inputBlocks = Math.Max(0, inputBlocks + (state ? 1 : -1));

    public Font AveriaSerif => averiaSerif ??= new Font("AveriaSerifLibre-Regular");
    public Font AveriaSerifBold => averiaSerifBold ??= new Font("AveriaSerifLibre-Bold");

    private static GameObject Root(ref GameObject root, string name, int order)
    {
        if (root) return root;
        root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        var canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;
        Object.DontDestroyOnLoad(root);
        return root;
    }

    private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
    {
        var go = new GameObject(name, components);
        if (parent) go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.anchorMin = anchorMin; rect.anchorMax = anchorMax;
        rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(width, height);
        return go;
    }

    public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
        Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
    {
        // In this stub the outline, outlineColor and addContentSizeFitter arguments are ignored,
        // so the text gets no outline and no size fitter; Jotunn adds an Outline and a
        // ContentSizeFitter when they are asked for.
        var go = Element("Text", parent, anchorMin, anchorMax, position, width, height, typeof(RectTransform), typeof(Text));
        var label = go.GetComponent<Text>();
        label.text = text; label.font = font; label.fontSize = fontSize; label.color = color;
        return go;
    }

    public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
    {
        var go = Element(text, parent, anchorMin, anchorMax, position, width, height, typeof(RectTransform), typeof(Image), typeof(Button));
        var label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.clear, 0f, 0f, false);
        label.name = "Text";
        label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
        return go;
    }

    public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
    {
        // In this stub draggable is ignored and the panel is a plain brown Image; Jotunn gives it
        // the game's wood panel sprite and makes it draggable when draggable is true.
        var go = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(RectTransform), typeof(Image));
        go.GetComponent<Image>().color = new Color(0.45f, 0.31f, 0.18f);
        return go;
    }
}
