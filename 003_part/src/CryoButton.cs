/*
 * Each pod button stands for the character whose index in GameManager.instance.allCharacters
 * equals id. A click hands that id to GameManager.CryoSwitch, and hovering sets or clears the
 * shared cryo prompt text.
 */
using System.Collections.Generic;
using UnityEngine;

public class CryoButton : MonoBehaviour
{
    public int id;
    public TextMesh podText;
    public SpriteRenderer infoButton;
    public TextMesh hoverText;

    /// <summary>
    /// Every started button adds itself here, so a hovered button can reach all the others.
    /// </summary>
    public static List<CryoButton> finder = new List<CryoButton>();


    void Start()
    {
        hoverText.text = GameManager.instance.allCharacters[id].name;
        finder.Add(this);
        UpdatePodText();
    }

    public void UpdatePodText()
    {
        // Reads name and age afresh on each call, so CryoRefresh can show ages raised by
        // LifeCycle.
        podText.text = GameManager.instance.allCharacters[id].name.ToUpper() + "\nAGE:\n" + GameManager.instance.allCharacters[id].age;
    }

    private void OnMouseDown()
    {
        GameManager.CryoSwitch(id,this);
    }

    private void OnMouseOver()
    {
        GameManager.SetCryoText(id);
        foreach (CryoButton button in finder)
        {
            button.SetHover(false,id);
        }

        SetHover(true );
    }

    private void OnMouseExit()
    {
        GameManager.SetCryoText(-1);
    }

    public void SetHover(bool onOff,int ignoredId=-1)
    {
    }
}
