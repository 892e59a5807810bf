/*
 * Runs an Ink story and draws each line and its choices on one of two canvases, depending on
 * whether a character speaks. Awake loads the story, binds GameManager's list queries as external
 * functions, and shows the first line. Later clicks, choice buttons or the end of a cryo phase
 * call RefreshView again. A leading "<...>" marker on a line or choice picks the speaker by skill,
 * fixed id, team name or NPC name; RefreshView resolves it through GameManager and records the
 * speaker in GameManager's static fields and the story's variables. Tags drive the background and
 * MusicManager, and GameManager.instance must already be set when Awake runs.
 */
using System.Collections.Generic;
using UnityEngine;
using Ink.Runtime;
using UnityEngine.UI;


public class InkHandler : MonoBehaviour
{

  [SerializeField]
  private TextAsset inkJSONAsset;
  private Story story;

  [SerializeField]
  GameObject canvasChar;

  [SerializeField]
  GameObject canvasNoChar;

  GameObject currentCanvas;

  [SerializeField]
  Image portrait;

  [SerializeField]
  Image background;

  Color speakerColor;

  Character currentSpeaker;

  [SerializeField]
  Text textPrefab;
  [SerializeField]
  Text textPrefabNoChar;

  [SerializeField]
  Button buttonPrefab;
  [SerializeField]
  Button buttonPrefabNoChar;

  public string debugPath;

  void Awake()
  {
    StartStory();
  }

  void StartStory()
  {
    story = new Story(inkJSONAsset.text);

    // The functions are bound before the first Continue in RefreshView, since story lines may call
    // them.
    story.BindExternalFunction("kill", (string a,int id) => GameManager.Kill(a,id));
    story.BindExternalFunction("lifeCycle", () => GameManager.LifeCycle());
    story.BindExternalFunction("charName", (string list, int id) => GameManager.AccessCharName(list,id));
    story.BindExternalFunction("charPronoun", (string list, int id) => GameManager.AccessCharPronoun(list, id));
    story.BindExternalFunction("charPossessive", (string list, int id) => GameManager.AccessCharPossessive(list, id));
    story.BindExternalFunction("charAge", (string list, int id) => GameManager.AccessCharAge(list, id));
    story.BindExternalFunction("charTraitor", (string list, int id) => GameManager.AccessCharTraitor(list, id));
    story.BindExternalFunction("getTraitor", (string list) => GameManager.GetTraitor(list));
    story.BindExternalFunction("count", (string list) => GameManager.ListCount(list));
    story.BindExternalFunction("stateOf", (string list, int id) => GameManager.StateOf(list, id));
    story.BindExternalFunction("convertListId", (string listFrom, string listTo, int id) => GameManager.ConvertListId(listFrom,listTo,id));

    RefreshView();
    // Refreshed again after the first line runs, so the counts include any deaths that line
    // caused.
    RefreshAwakeCount();
    RefreshAliveCount();
  }

  void RefreshAwakeCount()
  {
      story.variablesState["awakeCount"] = GameManager.activeCharacters.Count;
  }
  void RefreshAliveCount()
  {
      story.variablesState["aliveCount"] = GameManager.instance.allCharacters.Count - GameManager.deadCharacters.Count;
  }

  void Update()
  {
    
    // A click advances only when more text remains, no choice is waiting and the cryo scene is
    // closed; choices advance through their buttons.
    if (Input.GetMouseButtonDown(0) && story.canContinue && story.currentChoices.Count==0 &&!GameManager.isCryo)
    {//click
        RefreshView();
    }

    if (Input.GetKeyDown(KeyCode.Space))
    {
        // Jumps to debugPath, but nothing is redrawn until the next click.
        story.ChoosePathString(debugPath);
    }
  }

  string ExtractTag(string tag)
  {
    // Returns the text after the first colon, trimmed, so "stop: 2.5" gives "2.5". A tag without a
    // colon throws.
    return tag.Split(':')[1].Trim();
  }

  void RefreshView()
  {
    RefreshAwakeCount();
    RefreshAliveCount();
    Debug.Log("refresh view");

    // Both canvases are emptied before drawing, except for children whose names begin with
    // "Solid".
    RemoveChildren(canvasChar);
    RemoveChildren(canvasNoChar);

    if (story.canContinue)
    {
      // Continue runs the next line, which may call the bound GameManager functions.
      string text = story.Continue().Trim();
      foreach (string tag in story.currentTags)
      {
        // Tags match by substring in a fixed order: "image" first, then "loop" before "music". A
        // tag containing both "loop" and "music" therefore plays a loop.
        if (tag.Contains("image"))
        {
          SetBackground(ExtractTag(tag));
        }
        else
        {
          if (tag.Contains("loop"))
          {
              SetMusic(ExtractTag(tag));
          }
          else if (tag.Contains("music"))
          {
            SetMusicOneshot(ExtractTag(tag));
          }
          else if (tag.Contains("sfx"))
          {
            PlaySFX(ExtractTag(tag));
          }
          else if (tag.Contains("stop"))
          {
              // Parsing with the invariant culture reads "1.5" the same way in every locale.
              StopMusic(float.Parse(ExtractTag(tag), System.Globalization.CultureInfo.InvariantCulture));
          }
        }
      }
      Debug.Log(text);


      Color parsedColor = Color.white;
      string m = ParseChoice(text);
      string textToDisplay = text;

      if (m!=string.Empty)
      {//has character
        Character speaker=null;
        bool noRepeat = false;

            
            // Right after a choice, the chooser speaks the next marked line, whatever its marker
            // says.
            if (GameManager.lastChoiceCharacter ==null)
            {
                //BEST CHARACTERS :
                List<Skill> requiredSkills = new List<Skill>();
                List<int> charIds = new List<int>();
                // Spaces and "$" are trimmed from both ends, so "$science" becomes Science with
                // noRepeat.
                requiredSkills.Add(GameManager.StringToSkill(m.Trim(' ','$')));
                noRepeat = m.StartsWith("$");
                if (m == "same")
                {
                    speaker = GameManager.lastTalkingCharacter;
                }
                else if (m.ToLower().StartsWith("name"))
                {
                    // "name" and "team" markers compare the rest of the marker to names, ignoring
                    // case. With no match the speaker is null and the line goes to the narrator
                    // canvas.
                    speaker = GameManager.instance.npcs.Find(a => a.name.ToLower() == m.Substring(4).ToLower());
                }
                else if (m.ToLower().StartsWith("team"))
                {
                    speaker = GameManager.instance.characters.Find(a => a.name.ToLower() == m.Substring(4).ToLower());
                }
                else
                {
                    // For "charidN", N is taken modulo the number of awake characters, so
                    // "charid5" with 3 awake gives index 2. Other requests get a -1 placeholder.
                    charIds.Add(requiredSkills[requiredSkills.Count - 1] == Skill.CharId ? (int.Parse(m.Trim(' ','$').Substring(6)) % GameManager.activeCharacters.Count) : -1);
                    Character[] characters = GameManager.BestCharacters(requiredSkills, noRepeat,charIds);
                    speaker = characters[0];
                }
            }else
            {
                speaker = GameManager.lastChoiceCharacter;
            }
              CharacterSpeaks(speaker);
          
          // Stores the speaker's index in the active list, or -1 for an NPC or no speaker.
          story.variablesState["lastLineId"] = GameManager.activeCharacters.IndexOf(speaker);
          GameManager.lastTalkingCharacter = speaker;
          

          // Drops everything up to and including the first '>'.
          textToDisplay = text.Trim().Substring(text.IndexOf('>') + 1);
          parsedColor = speakerColor;
        
      }
      else
      {
          CharacterSpeaks(null);
      }

        // A choice's speaker carries over to one line only.
        GameManager.lastChoiceCharacter = null;
        

        CreateContentView(textToDisplay, parsedColor);
        
    }

    if(story.currentChoices.Count>0)
    {

      //find best characters :
      List<Skill> requiredSkills = new List<Skill>();
      List<int> charIds = new List<int>();
      List<Choice> voiced = new List<Choice>();

        bool noRepeat = false;
        foreach (Choice choice in story.currentChoices)
        {
            string c = ParseChoice(choice.text);
            
            // A "<Cryo>" choice opens the cryo scene at once and gets no button; ending the cryo
            // phase picks that choice. Clearing onCryoEnd first keeps only this choice registered.
            if (c == "Cryo")
            {
                GameManager.onCryoEnd = null;
                GameManager.onCryoEnd += () => OnClickChoiceButton(choice);
                GameManager.CryoStart();
            }
            else if (c != string.Empty)
            {
                // A single "$" choice turns on noRepeat for every request in the set.
                if (c.StartsWith("$"))
                {
                    c = c.Substring(1);
                    noRepeat = true;
                }
                requiredSkills.Add(GameManager.StringToSkill(c));
                int id = 0;
                // TryParse leaves 0 when the rest is not a number, as in "science". BestCharacters
                // reads this only for CharId requests.
                int.TryParse (c.ToLower().Replace("charid", string.Empty), out id);
                charIds.Add(id);
                voiced.Add(choice);
            }
            
        }
        Character[] allChar = null;
        if (requiredSkills.Count > 0)
        {
            // Returns one character per voiced choice, each pick distinct because BestCharacters
            // removes it from the pool.
            allChar = GameManager.BestCharacters(requiredSkills, noRepeat,charIds);
            
            for (int i = 0; i < allChar.Length; i++)
                {
                // Choices with a "Cryo" or empty tag add no request, so allChar can be shorter
                // than the choices; voiced holds the choice of each request.
                if(allChar.Length < story.currentChoices.Count)
                {
                    Debug.LogError("investig");
                }
                    // A choice whose request found nobody gets no button.
                    if (allChar[i] != null)
                    {
                        
                        Choice choice = voiced[i];
                        Character character = allChar[i];
                        Button choiceButton = CreateChoiceView(choice.text.Trim().Substring(choice.text.IndexOf('>') + 1), character);
                        // On click, the chooser becomes both the last choice and the last speaker,
                        // and its active index is stored for the story before the choice advances.
                        choiceButton.onClick.AddListener(delegate {

                        GameManager.lastChoiceCharacter = character;
                        GameManager.lastTalkingCharacter = character;
                        Debug.Log("last choice char is" + character.name);

                        story.variablesState["lastChoiceId"] = GameManager.activeCharacters.IndexOf(character);
                        OnClickChoiceButton(choice);
                        
                        });
                    }
                }
                

        }
        else
        {
            // Without any voiced choice, every choice gets a narrator button showing its raw text.
            for (int i = 0; i < story.currentChoices.Count; i++)
            {
                Choice choice = story.currentChoices[i];
                Button choiceButton = CreateChoiceView(choice.text.Trim(),null);
                choiceButton.onClick.AddListener(delegate {
                    OnClickChoiceButton(choice);
                });
            }
        }  
    }
  }

  /// <summary>
  /// Returns the text between a leading '&lt;' and the first '&gt;', so "&lt;$talk&gt; Hi" gives
  /// "$talk". Returns empty when the text does not start with '&lt;'; a '&lt;' with no '&gt;'
  /// throws.
  /// </summary>
  string ParseChoice(string s)
  {
      if (s.StartsWith("<"))
      {
          string m = s.Substring(1, s.IndexOf('>') - 1);
          return m;
      }
      return string.Empty;
  }


  void CharacterSpeaks(Character speaker)
  {
      // Also picks currentCanvas, which the content and choice views use, so this must run before
      // either is created.
      currentSpeaker = speaker;
      if (speaker!=null)
      {
        portrait.enabled = true;
        portrait.sprite = speaker.portraitImg;
        speakerColor = speaker.color;
        Debug.Log(speaker.name + " speaks ! "+ speakerColor +" " + portrait.sprite);
        currentCanvas = canvasChar;
      }else
      {
          portrait.enabled = false;
          portrait.sprite = null;
          speakerColor = Color.white;
          currentCanvas = canvasNoChar;
      }

  }

  void OnClickChoiceButton(Choice choice)
  {
      Debug.Log("click " + choice.text);
    // Ink choices are chosen by their index in currentChoices.
    story.ChooseChoiceIndex(choice.index);
    RefreshView();
  }

  void RefreshCanvas()
  {
    canvasChar.SetActive(false);
    canvasNoChar.SetActive(false);
    // Only the canvas chosen by CharacterSpeaks stays visible.
    currentCanvas.SetActive(true);
  }

  void CreateContentView(string text,Color color)
  {
    Text storyText = Instantiate(currentSpeaker==null?textPrefabNoChar:textPrefab) as Text;
    storyText.text = text;
    storyText.color = color;


    RefreshCanvas();
    storyText.transform.SetParent(currentCanvas.transform, false);
  }


  Button CreateChoiceView(string text,Character charac)
  {
    //Creates the button from a prefab
    Button choice = Instantiate(charac==null?buttonPrefabNoChar:buttonPrefab) as Button;
    // The button goes on the canvas of the latest line.
    choice.transform.SetParent(currentCanvas.transform, false);

    Text[] charButtonTexts = choice.GetComponentsInChildren<Text>();
    foreach (var item in charButtonTexts)
    {
        // The child Text named "Text" gets the choice text, and every other Text gets the
        // speaker's name in capitals between dashes. buttonPrefabNoChar must hold only a "Text"
        // child, because charac is null for it.
        if (item.name=="Text")
        {
            item.text = text;
        }
        else
        {
            item.text = "- "+charac.name.ToUpper()+" -";
        }
        item.color = charac != null ? charac.color : Color.white;
    }


    HorizontalLayoutGroup hlg = choice.GetComponent<HorizontalLayoutGroup>();
    hlg.childForceExpandHeight = false;
    RefreshCanvas();

    return choice;
  }

  void RemoveChildren(GameObject g)
  {
    int childNumber = g.transform.childCount;

    //Iterating through all gameObjects that are a child of canvas
    for (int i = childNumber - 1; i >= 0; --i)
    {
        if (!g.transform.GetChild(i).name.StartsWith("Solid"))
        {
            Destroy(g.transform.GetChild(i).gameObject);
        }
    }
  }

  void SetBackground(string filename)
  {
      // The same sprite name skips the reload. A name with no matching resource leaves a null
      // sprite tinted grey.
      if (background.sprite != null && background.sprite.name== filename)
      {
          return;
      }
    Resources.UnloadAsset(background.sprite);
    background.sprite = null;
          Debug.Log(filename);

    background.sprite = Resources.Load<Sprite>(filename);
    background.color = background.sprite == null ? Color.grey : Color.white;
  }

  void SetMusic(string filename)
  {
      MusicManager.PlayLoop(filename);
  }

  void SetMusicOneshot(string filename)
  {
      MusicManager.PlayOnce(filename);

  }

  void StopMusic(float duration)
  {
      MusicManager.StopMusic(duration);
  }

  void PlaySFX(string filename)
  {

  }
}
