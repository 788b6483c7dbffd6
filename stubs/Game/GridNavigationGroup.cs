// Stand-in for the game: GridNavigationGroup, rows of selectables that controller navigation moves between.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GridNavigationGroup : MonoBehaviour
{
    [Serializable]
    public class Element
    {
        public Selectable selectable;
    }

    [Serializable]
    public class Row
    {
        public List<Element> elements = new List<Element>();
    }

    public List<Row> rows = new List<Row>();

    public int NavigableElementCount { get; private set; }

    public void UpdateNavigation()
    {
        int count = 0;
        foreach (Row row in rows)
            foreach (Element element in row.elements)
                if (element != null && element.selectable != null && element.selectable.IsInteractable()) count++;
        NavigableElementCount = count;
    }
}
