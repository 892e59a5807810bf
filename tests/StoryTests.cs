/*
 * Runs an Ink story through InkHandler, GameManager and MusicManager and checks what the screen
 * shows: the line text, the speaker portrait, choice buttons, story variables, the cryo scene and
 * the music. Each test starts from a reset loop and a freshly built story scene. Click advances
 * one line with a click and one frame. GameManager keeps its character lists in static members,
 * which the tests read directly, so one test also checks that building the scene again starts
 * those lists afresh.
 */
using System.Collections.Generic;
using System.Linq;
using Ink.Runtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Scenes.Scenes;

namespace Tests
{
	public class StoryTests
	{
		readonly InkHandler ink;
		readonly GameManager manager;
		readonly MusicManager music;

		public StoryTests()
		{
			EngineLoop.Reset();
			ink = Story(out manager, out music);
			EngineLoop.Play();
		}

		static void Click()
		{
			Input.Click();
			EngineLoop.Frame();
		}

		/// <summary>
		/// Returns null when the canvas is not found. It throws if a canvas holds more than one
		/// Line or Narrator text.
		/// </summary>
		static Text Line(string canvas) => GameObject.Find(canvas)?.GetComponentsInChildren<Text>().SingleOrDefault(t => t.name.StartsWith("Line") || t.name.StartsWith("Narrator"));
		static string Speaker => GameObject.Find("Portrait").GetComponent<Image>().sprite?.name;
		/// <summary>
		/// Choice buttons can be on either canvas, so both are searched.
		/// </summary>
		Button[] Choices => Field<GameObject>(ink, "canvasChar").GetComponentsInChildren<Button>().Concat(Field<GameObject>(ink, "canvasNoChar").GetComponentsInChildren<Button>()).ToArray();
		VariablesState Variables => Field<Story>(ink, "story").variablesState;

		[Fact]
		public void LinesAreSpokenByTheCharacterTheTagPicks()
		{
			Assert.Equal("The ship hums in the dark.", Line("CanvasNoChar").text);
			// The opening narrator line uses the no-character canvas, and CanvasChar is not found
			// at all.
			Assert.Null(GameObject.Find("CanvasChar"));
			var expected = new[] { "Ada", "Ben", "Cy", "Doctor", "Ada", "Ada" };
			foreach (var speaker in expected)
			{
				Click();
				Assert.Equal(speaker, Speaker);
				// The doctor is not in the crew, so its colour comes from the first NPC; crew
				// lines take the colour of the character with that name.
				Assert.Equal(speaker == "Doctor" ? manager.npcs[0].color : manager.characters.Single(c => c.name == speaker).color, Line("CanvasChar").color);
			}
			Assert.Equal(" Still Ada.", Line("CanvasChar").text);
			Assert.Equal(0, Variables["lastLineId"]);
			Click();
			// A line with no speaker clears the portrait sprite and moves back to the narrator
			// canvas.
			Assert.Null(Speaker);
			Assert.Equal("Ada is awake, 4 awake in all.", Line("CanvasNoChar").text);
		}

		[Fact]
		public void ChoicesAreVoicedAndTheChooserSpeaksNext()
		{
			for (var i = 0; i < 7; i++)
				Click();
			var choices = Choices;
			// Each choice button shows its text and the name of the character who voices it.
			Assert.Equal(new[] { " We go on. - BEN -", " We fight. - CY -" }, choices.Select(b => string.Join(" ", b.GetComponentsInChildren<Text>().Select(t => t.text))));
			Click();
			// While choices are showing, a click does not move the story on.
			Assert.Equal(2, Choices.Length);

			// choices still holds the buttons found before that click.
			choices[0].onClick.Invoke();
			Assert.Equal("Ben", Speaker);
			Assert.Equal(" Following the leader.", Line("CanvasChar").text);
			// Picking the first choice stores 1 as lastChoiceId, and the chooser, Ben, speaks
			// next.
			Assert.Equal(1, Variables["lastChoiceId"]);
			Click();
			Assert.Equal("Cy", Speaker);
			Assert.Equal(" 1 dead.", Line("CanvasChar").text);
		}

		[Fact]
		public void AnUntaggedChoiceBesideVoicedOnesGetsNoButton()
		{
			EngineLoop.Reset();
			var mixed = Story(out _, out _);
			// Ink source with one untagged choice and one voiced choice, fed in place of the
			// scene's story asset before Play.
			Serialize(mixed, "inkJSONAsset", new TextAsset("-> start\n=== start ===\nPick one.\n* Wait.\n    -> END\n* <Leader> We go on.\n    -> END\n"));
			EngineLoop.Play();
			// Single() proves that only the voiced choice got a button.
			var choice = Field<GameObject>(mixed, "canvasNoChar").GetComponentsInChildren<Button>().Single();
			Assert.Equal(" We go on. - BEN -", string.Join(" ", choice.GetComponentsInChildren<Text>().Select(t => t.text)));
		}

		[Fact]
		public void AReloadedSceneStartsTheCrewAfresh()
		{
			// Changes the static lists before the scene is rebuilt, so the checks below show the
			// rebuild resets them.
			GameManager.Kill("active", 0);
			Story(out var reloaded, out _);
			EngineLoop.Play();
			Assert.Equal(reloaded.characters, GameManager.activeCharacters);
			Assert.Empty(GameManager.deadCharacters);
			Assert.Equal(4, GameManager.ListCount("alive"));
		}

		[Fact]
		public void CryoChoiceTogglesPodsAndResumesTheStory()
		{
			for (var i = 0; i < 7; i++)
				Click();
			Choices[1].onClick.Invoke();
			Click();
			Click();
			// The fight choice kills Dee, leaving 3 alive, and opens the cryo scene in place of
			// the story.
			Assert.Equal("3 alive, 3 awake.", Line("CanvasNoChar").text);
			Assert.True(manager.cryoScene.activeSelf);
			Assert.False(manager.storyScene.activeSelf);
			Assert.Equal("Dee", GameManager.deadCharacters.Single().name);
			EngineLoop.Frame();

			var pod = manager.cryoPods[0];
			Assert.Equal("Ada", pod.GetComponent<CryoButton>().hoverText.text);
			pod.gameObject.SendMessage("OnMouseOver");
			Assert.Equal("Cryogenize Ada", manager.cryoText.text);
			pod.gameObject.SendMessage("OnMouseDown");
			// Clicking a pod closes it, disables that character's figure and writes the name and
			// age on the pod.
			Assert.Equal("closed", pod.sprite.name);
			Assert.False(manager.cryoChars[0].enabled);
			Assert.Equal("ADA\nAGE:\n30", pod.GetComponent<CryoButton>().podText.text);
			pod.gameObject.SendMessage("OnMouseOver");
			Assert.Equal("Uncryogenize Ada", manager.cryoText.text);
			Assert.Equal("open", manager.cryoPods[3].sprite.name);
			manager.cryoPods[3].gameObject.SendMessage("OnMouseDown");
			manager.cryoPods[1].gameObject.SendMessage("OnMouseDown");
			// Pod 1 is clicked twice, so it ends as it started. Only Ada stays frozen.
			manager.cryoPods[1].gameObject.SendMessage("OnMouseDown");

			manager.CryoEnd();
			Assert.Equal(new[] { "Ada" }, GameManager.frozenCharacters.Select(c => c.name));
			Assert.Equal(new[] { "Cy" }, GameManager.activeCharacters.Select(c => c.name));
			Assert.True(manager.characters[1].dead);
			// CryoEnd applies the pods, ages the crew and returns to the story.
			Assert.Equal("Years pass. 1 died, 1 asleep.", Line("CanvasNoChar").text);
			Assert.True(manager.storyScene.activeSelf);
		}

		[Fact]
		public void StoryFunctionsReachTheCrew()
		{
			Assert.Equal(4, Variables["awakeCount"]);
			Assert.Equal(4, Variables["aliveCount"]);
			Input.PressKey(KeyCode.Space);
			EngineLoop.Frame();
			Click();
			// Space and a click bring a line built from story functions that read Ben's data from
			// GameManager.
			Assert.Equal("Ben, 65, they/their, traitor True, traitor at 1, state 2, active at 1, 4 in all.", Line("CanvasNoChar").text);
			Click();
			Assert.Equal("Ben is gone, state 0.", Line("CanvasNoChar").text);
			Assert.Equal(3, GameManager.ListCount("alive"));

			GameManager.Kill("active", -1);
			Assert.True(manager.characters[3].dead);
			// Kill with -1 marked characters[3] dead. Each LifeCycle call adds ten years to the
			// living and returns the number who died. This call returns 0.
			Assert.Equal(0, GameManager.LifeCycle());
			manager.characters[2].age = 65;
			Assert.Equal(1, GameManager.LifeCycle());
			// After two calls, Ada has gone 30 → 50 and characters[2] 65 → 75. The dead keep their
			// ages: Ben 65, characters[3] 50.
			Assert.Equal(new[] { 50, 65, 75, 50 }, manager.characters.Select(c => c.age));
			Assert.Equal(2, GameManager.StateOf("all", 0));
			// State 0 is what the dead show, as for Ben once gone and characters[3] after Kill.
			Assert.Equal(0, GameManager.StateOf("all", 3));
			Assert.Equal(0, GameManager.ConvertListId("all", "active", 0));
		}

		[Fact]
		public void DeathOverSeventyIsAChance()
		{
			foreach (var character in manager.characters)
				character.age = 61;
			// Every character goes from 61 to 71. Seed 1 makes at least one and at most three of
			// them die.
			Random.InitState(1);
			var died = (int)GameManager.LifeCycle();
			Assert.InRange(died, 1, 3);
			Assert.Equal(died, manager.characters.Count(c => c.dead && c.age == 71));
		}

		[Fact]
		public void TagsSetTheBackgroundAndTheMusic()
		{
			var background = GameObject.Find("Background").GetComponent<Image>();
			var source = music.GetComponent<AudioSource>();
			Assert.Equal("ship", background.sprite.name);
			Assert.Equal(Color.white, background.color);
			for (var i = 0; i < 7; i++)
				Click();
			Assert.Equal("theme", source.clip.name);
			Assert.True(source.loop && source.isPlaying);

			Choices[0].onClick.Invoke();
			Click();
			Assert.Equal("theme", source.clip.name);
			for (var i = 0; i < 10; i++)
				EngineLoop.Frame();
			// Ten frames after the choice, the theme is mid-fade.
			Assert.InRange(source.volume, 0.01f, 0.99f);
			for (var i = 0; i < 30; i++)
				EngineLoop.Frame();
			// By 40 frames, the alarm has replaced the theme, plays once and is at full volume.
			Assert.Equal("alarm", source.clip.name);
			Assert.False(source.loop);
			Assert.Equal(1f, source.volume);

			Click();
			manager.CryoEnd();
			for (var i = 0; i < 60; i++)
				EngineLoop.Frame();
			Assert.Null(source.clip);
			Assert.False(source.isPlaying);
			Assert.Null(background.sprite);
			// After the cryo scene ends, the music stops, and the background loses its sprite and
			// turns grey.
			Assert.Equal(Color.grey, background.color);
		}
	}
}
