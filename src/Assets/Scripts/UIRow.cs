/*
 * Each row is a named Text object under the list; its buttons are child objects whose label is
 * translated through LanguageManager when they are created.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// rows built at run time in the friends and challenges lists
public static class UIRow
{
    public static GameObject Add(Transform parent, string name, string text)
    {
        var row = new GameObject(name);
        row.transform.parent = parent;
        row.AddComponent<Text>().text = text;
        return row;
    }

    public static void AddButton(GameObject row, string name, string label, UnityAction action)
    {
        var button = new GameObject(name);
        button.transform.parent = row.transform;
        button.AddComponent<Button>().onClick.AddListener(action);
        var text = new GameObject("Text");
        text.transform.parent = button.transform;
        text.AddComponent<Text>().text = LanguageManager.Instance.GetString(label);
    }

    public static void Clear(GameObject list)
    {
        // Counting down keeps every index valid, whether or not destroying a child detaches it at
        // once.
        for (var i = list.transform.childCount - 1; i >= 0; i--)
            Object.Destroy(list.transform.GetChild(i).gameObject);
    }
}
