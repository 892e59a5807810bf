/*
 * Keeps the crew in static lists sorted by state (active, frozen, dead, unplugged, killed) and
 * exposes them by string key to the story's external functions. Awake resets those lists from the
 * inspector's characters and draws the cryo pods. CryoStart shows the pod scene, CryoSwitch
 * toggles pods, and CryoEnd rebuilds the active and frozen lists from the pod states before
 * invoking onCryoEnd. BestCharacters picks speakers from the active list by skill value, and
 * LifeCycle ages awake characters and kills some of them. Most members are static and reach scene
 * objects through instance, so Awake must have run first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GameManager : MonoBehaviour
{
  public static GameManager instance;

  public GameObject storyScene;

    /// <summary>
    /// Playable crew. Awake copies them into activeCharacters and allCharacters, and their order
    /// sets every absolute id, pod slots included.
    /// </summary>
    [Header("Characters")]
  public List<Character> characters;
  /// <summary>
  /// Only looked up by name for "name" speaker markers; they never enter allCharacters or the state
  /// lists.
  /// </summary>
  public List<Character> npcs;
  [HideInInspector]
  public List<Character> allCharacters;

    [Header("Cryo")]
  public GameObject cryoScene;
  /// <summary>
  /// Indexed by absolute character id, in parallel with cryoPods; CryoRefresh needs an entry for
  /// every character.
  /// </summary>
  public SpriteRenderer[] cryoChars;
  /// <summary>
  /// Each pod sprite must carry a CryoButton, which Awake collects into podButtons at the same
  /// index.
  /// </summary>
  public SpriteRenderer[] cryoPods;
  CryoButton[] podButtons;
  public Sprite openPod;
  public Sprite closedPod;
  public Sprite offPod;
  public Text cryoText;

    
    /// <summary>
    /// These lists are static and survive scene reloads, while allCharacters lives on the instance;
    /// Awake clears them before it fills them.
    /// </summary>
    public static List<Character> activeCharacters = new List<Character>();
    public static List<Character> frozenCharacters = new List<Character>();
    public static List<Character> deadCharacters = new List<Character>();
    public static List<Character> unpluggedCharacters = new List<Character>();
    public static List<Character> newlyDeadCharacters = new List<Character>();
    public static List<Character> killedCharacters = new List<Character>();


    /// <summary>
    /// Built fresh on every read; the list stored under "alive" in Awake is a snapshot, which Kill
    /// keeps up to date.
    /// </summary>
    public static List<Character> AliveCharacters
    {
        get
        {
            List<Character> res = new List<Character>();
            foreach (Character c in instance.allCharacters)
            {
                if (!deadCharacters.Contains(c))
                {
                    res.Add(c);
                }
            }
            return res;
        }
    }

    public static Dictionary<string, List<Character>> listAccessor = new Dictionary<string, List<Character>>();

  public static Character lastTalkingCharacter=null;
  public static Character lastChoiceCharacter=null;

  /// <summary>
  /// True marks a pod as closed, meaning the character will be frozen. It is indexed by absolute
  /// id, recreated in Awake, and read by CryoEnd to split the crew between the active and frozen
  /// lists.
  /// </summary>
  static bool[] isPodActive;

    public delegate void OnCryoEnd();
    /// <summary>
    /// CryoEnd invokes this directly, so it must be set before the cryo scene ends.
    /// </summary>
    public static OnCryoEnd onCryoEnd;

  /// <summary>
  /// While this is true, InkHandler ignores clicks that would advance the story.
  /// </summary>
  public static bool isCryo=false;

  void Awake() {
    instance = this;
    foreach (List<Character> list in new[] { activeCharacters, frozenCharacters, deadCharacters, unpluggedCharacters, newlyDeadCharacters, killedCharacters })
        list.Clear();
    activeCharacters.AddRange(characters);
    allCharacters.AddRange(characters);
    listAccessor.Clear();
    listAccessor.Add("dead", deadCharacters);
    listAccessor.Add("active", activeCharacters);
    listAccessor.Add("frozen", frozenCharacters);
    listAccessor.Add("all", instance.allCharacters);
    listAccessor.Add("newlyDead", newlyDeadCharacters);
    listAccessor.Add("killed", killedCharacters);
    listAccessor.Add("alive", AliveCharacters);

    podButtons = new CryoButton[cryoPods.Length];

    for (int i = 0; i < cryoPods.Length; i++)
    {
        podButtons[i] = cryoPods[i].gameObject.GetComponent<CryoButton>();
    }
    
    // Every pod starts open, so every character begins awake.
    isPodActive = new bool[allCharacters.Count];

    cryoText.text = string.Empty;

    for (int i = 0; i < allCharacters.Count; i++)
    {
        CryoRefresh(i);
    }
  }

  /// <summary>
  /// Returns one character per request, in request order, with null where nobody fits. For each
  /// skill value from 1 to 6, the requests are served in order, and each takes the first remaining
  /// character whose getSkill equals that value. Lower values are matched first, and values outside
  /// 1 to 6 are never matched. Example: requests [Science, Talk], with A having Science 2 and Talk
  /// 1 and B having Science 1. At value 1, Science takes B and Talk takes A.
  /// </summary>
  public static Character[] BestCharacters(List<Skill> skillRequest, bool noRepeat=false,List<int> charId=null) {
    Character[] charactersFound = new Character[skillRequest.Count];
    List<Character> toLook = new List<Character>();
    toLook.AddRange(GameManager.activeCharacters);
    
    // With noRepeat, the previous speaker cannot be picked again.
    if (noRepeat & toLook.Contains(lastTalkingCharacter))
    {
        toLook.Remove(lastTalkingCharacter);
    }
    
    // Reset on every call; callers set it again once a speaker is chosen.
    lastTalkingCharacter = null;

    // Fixed CharId picks go first so skill matching cannot take those characters; charId must have
    // an entry for every request, an index into activeCharacters.
    for (int i = 0; i < skillRequest.Count; i++)
    {
        // An id past the end of activeCharacters leaves the slot null.
        if (skillRequest[i] == Skill.CharId && activeCharacters.Count>charId[i])
        {
            charactersFound[i] = activeCharacters[charId[i]];
            toLook.Remove(charactersFound[i]);
        }
    }

    for (int i = 1; i < 7; i++)
    {
        for (int j = 0; j < skillRequest.Count; j++)
        {
            // ERROR, NONE and CharId requests are never matched by skill, so they stay null unless
            // filled above.
            if (charactersFound[j] == null && skillRequest[j] != Skill.ERROR && skillRequest[j] != Skill.NONE && skillRequest[j] != Skill.CharId)
            {
                for (int k = 0; k < toLook.Count; k++)
                {
                      if(toLook[k].getSkill(skillRequest[j])== i)
                      {
                          charactersFound[j] = toLook[k];
                          // Removing the pick keeps each character to at most one request.
                          toLook.RemoveAt(k);
                          break;
                      }
                }
            }
        }
    }

    return charactersFound;

  }

  public static int ActiveToAbsoluteCharId(int activeId)
  {
      return instance.allCharacters.IndexOf(activeCharacters[activeId]);
  }

  public static int AbsoluteToActiveCharId(int absoluteId)
  {
      // Returns -1 when the character is frozen or dead, because then it is not in
      // activeCharacters.
      return activeCharacters.IndexOf (instance.allCharacters[absoluteId]);
  }

  /// <summary>
  /// Matching ignores case. An empty string maps to NONE, any string beginning with "charid" (such
  /// as "charid2") maps to CharId, and everything else maps to ERROR.
  /// </summary>
  public static Skill StringToSkill(string s)
  {
      Debug.Log("stringtoskill: " + s);
      switch (s.ToLower())
      {
        case "lazy" : return Skill.Lazy;
        case "science" : return Skill.Science;
        case "leader" : return Skill.Leader;
        case "combat" : return Skill.Combat;
        case "survive": return Skill.Survive;
        case "talk": return Skill.Talk;
        case "watch": return Skill.Watch;
        case "": return Skill.NONE;
      }
      if (s.ToLower().StartsWith("charid"))
      {
          return Skill.CharId;
      }
      return Skill.ERROR;
  }





  //...................................................CRYO//...................................................CRYO//...................................................CRYO//...................................................CRYO//...................................................CRYO


  public static void CryoSwitch (int id,CryoButton button)
  {
    // Only the pending pod state changes; the character lists are rebuilt at CryoEnd.
    isPodActive[id] = !isPodActive[id];

    CryoRefresh(id);
    

  }

  /// <summary>
  /// Unplugged is checked before dead, because Kill also marks unplugged characters dead. Unplugged
  /// shows the off pod, dead shows an empty open pod, and a living character shows either a closed
  /// pod with name and age or an open pod with the character.
  /// </summary>
  public static void CryoRefresh(int id)
  {
      
      instance.podButtons[id].UpdatePodText();

      if (unpluggedCharacters.Contains(instance.allCharacters[id]))
      {
          instance.cryoPods[id].sprite = instance.offPod;
          instance.cryoChars[id].enabled = false;
          instance.cryoChars[id].sprite = null;
          instance.cryoChars[id].gameObject.GetComponent<Collider2D>().enabled = false;
          instance.podButtons[id].podText.gameObject.SetActive(false);
          instance.cryoText.text = string.Empty;

      }
      else if (instance.allCharacters[id].dead)
      {
          instance.cryoPods[id].sprite = instance.openPod;
          instance.cryoChars[id].enabled = false;
          instance.cryoChars[id].sprite = null;
          instance.cryoChars[id].gameObject.GetComponent<Collider2D>().enabled = false;
          instance.podButtons[id].podText.gameObject.SetActive(false);
          instance.cryoText.text = string.Empty;
      }
      else
      {
          instance.cryoPods[id].sprite = isPodActive[id] ? instance.closedPod : instance.openPod;
          // The character sprite and its collider are on only while the pod is open.
          instance.cryoChars[id].enabled = !isPodActive[id];
          instance.cryoChars[id].sprite = instance.allCharacters[id].cryoImg;
          instance.cryoChars[id].gameObject.GetComponent<Collider2D>().enabled = !isPodActive[id];
          instance.podButtons[id].podText.gameObject.SetActive(isPodActive[id]);
          instance.cryoText.text = string.Empty;
      }

      

      
  }

  /// <summary>
  /// An id of -1 clears the prompt. Otherwise the prompt names what a click would do:
  /// "Uncryogenize" for a closed pod, "Cryogenize" for an open one, and nothing for a dead
  /// character.
  /// </summary>
  public static void SetCryoText(int id)
  {
      if (id != -1)
      {
            if (instance.allCharacters[id].dead)
            {
                instance.cryoText.text = string.Empty;
            }
            else
            {
                string cutout = isPodActive[id] ? "Uncryogenize " : "Cryogenize ";
                instance.cryoText.text = cutout + instance.allCharacters[id].name;
            }
      }
      else
      {
          instance.cryoText.text = string.Empty;
      }
  }

  public static void CryoStart()
  {
      // From here on, "killed" holds only the deaths since the latest cryo phase began.
      killedCharacters.Clear();
      isCryo = true;
      Debug.Log("cryo start");
      instance.cryoScene.SetActive(true);
      instance.storyScene.SetActive(false);

      for (int i = 0; i < instance.allCharacters.Count; i++)
      {
          CryoRefresh(i);
      }



  }

  /// <summary>
  /// Rebuilds both lists in allCharacters order and leaves the dead out of both. Example: pods
  /// [closed, open, closed] with character 2 dead give frozen [0] and active [1].
  /// </summary>
  public void CryoEnd()
  {
      isCryo = false;
      Debug.Log("cryo end");
    instance.cryoScene.SetActive(false);
    instance.storyScene.SetActive(true);
    activeCharacters.Clear();
    frozenCharacters.Clear();

    for (int i = 0; i < allCharacters.Count; i++)
    {
        if (isPodActive[i] && !allCharacters[i].dead)
        {
            frozenCharacters.Add(allCharacters[i]);//switch from active to frozen
        }
        else if (!allCharacters[i].dead)
        {
            activeCharacters.Add(allCharacters[i]);
        }
    }
        // Invoked last, so the story resumes with the rebuilt lists.
        onCryoEnd.Invoke();
  }

  //...................................................OTHER//...................................................OTHER//...................................................OTHER//...................................................OTHER//...................................................OTHER

  public static void Kill(string list, int id)
  {
      // Mathf.Repeat wraps the id into the list. On a list of 3, id 5 picks index 2, and so does
      // id -1.
      Character c = listAccessor[list][(int)Mathf.Repeat(id, listAccessor[list].Count)];
      Kill(c);
  }

    /// <summary>
    /// Does nothing for a character already dead. An active character moves to the dead list; a
    /// frozen one moves to both the unplugged and dead lists. In every case the character leaves
    /// the "alive" snapshot and joins killedCharacters.
    /// </summary>
    public static void Kill(Character c)
    {
        Debug.Log("kill " + c.name);
        if (!c.dead)
        {
            c.dead = true;
            listAccessor["alive"].Remove(c);
            if (activeCharacters.Contains(c))
            {
                activeCharacters.Remove(c);
                deadCharacters.Add(c);
            }
            if (frozenCharacters.Contains(c))
            {
                frozenCharacters.Remove(c);
                unpluggedCharacters.Add(c);
                deadCharacters.Add(c);
            }

            killedCharacters.Add(c);

        }
    }

    /// <summary>
    /// Each active character ages 10 years. Then any active character over 70 dies when
    /// Random.value is below 0.2 + clamp((age - 70) * 0.2, 0, 1). Age 71 gives 0.4, and age 75 or
    /// more gives at least 1.2, so death is certain. The check follows the ageing, so a 65-year-old
    /// turns 75 and dies in the same call. Frozen characters neither age nor die here. Returns the
    /// number of deaths.
    /// </summary>
    public static object LifeCycle()
  {
      newlyDeadCharacters.Clear();

      foreach (Character character in instance.allCharacters)
      {
          if (activeCharacters.Contains(character))
          {
              character.age += 10;
          }
          if (activeCharacters.Contains(character) && character.age>70 && !character.dead && Random.value < 0.2f+Mathf.Clamp((character.age - 70f) * 0.2f,0f,1f))
          {
              Kill(character);
              newlyDeadCharacters.Add(character);
          }
      }

      int val = newlyDeadCharacters.Count;
      return val;

  }

  public static string AccessCharName(string list, int id)
  {
      Debug.Log("list:"+list + "id : "+ id);
      // Unlike Kill, the accessors use id as a direct index without wrapping it.
      return listAccessor[list][id].name;
  }

  public static object AccessCharAge(string list, int id)
  {
      return listAccessor[list][id].age;
  }

  public static string AccessCharPronoun(string list, int id)
  {
      return listAccessor[list][id].pronoun;
  }

  public static string AccessCharPossessive(string list, int id)
  {
      return listAccessor[list][id].possessive;
  }

  public static object AccessCharTraitor(string list, int id)
  {
      return listAccessor[list][id].traitor;
  }

  public static object GetTraitor(string list)
  {
      // Returns -1 when no character in the list is a traitor.
      return listAccessor[list].FindIndex(a => a.traitor == true);
  }

  public static object ListCount(string list)
  {
      return listAccessor[list].Count;
  }

  /// <summary>
  /// Returns 0 for dead, 1 for frozen, 2 for active, and -1 otherwise. Dead is checked first.
  /// </summary>
  public static object StateOf(string list, int id)
  {
      Character c = listAccessor[list][id];
      if (deadCharacters.Contains(c))
      {
          return 0;
      }
      if (frozenCharacters.Contains(c))
      {
          return 1;
      }
      if (activeCharacters.Contains(c))
      {
          return 2;
      }

      Debug.LogError("not found");
      return -1;
  }

  public static object ConvertListId(string listFrom, string listTo,int id)
  {
      // Returns -1 when the character is not in the target list.
      return listAccessor[listTo].IndexOf(listAccessor[listFrom][id]);
  }
}

/// <summary>
/// Values 0 to 6 are skills. CharId, ERROR and NONE are markers that StringToSkill returns and
/// BestCharacters never matches by skill.
/// </summary>
public enum Skill
{
  Lazy,
  Science,
  Leader,
  Talk,
  Combat,
  Survive,
  Watch,
  CharId = 10,
  ERROR = -1,
  NONE = 99,
}
