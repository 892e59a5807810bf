/*
 * Plays the park scene's story triggers, text display, player lock and screen fader through the
 * simulated engine loop. The constructor resets the loop, builds the park, plays and runs one
 * frame. Every test therefore starts with the opening tale (texts[6]) on screen and the player
 * frozen. ReadAll and Enter drive the display the way a player would: clicks followed by 20
 * frames, and trigger messages carrying the player's collider.
 */
using System.Linq;
using UnityEngine;
using UnityStandardAssets.Characters.FirstPerson;
using Xunit;
using static Scenes.Scenes;

namespace Tests
{
	public class ParkTests
	{
		readonly TextDisplay display;
		readonly FirstPersonController player;
		readonly GameTrigger[] markers;
		readonly SceneFadeInOut fader;

		public ParkTests()
		{
			EngineLoop.Reset();
			display = Park(out player, out markers, out fader);
			EngineLoop.Play();
			Frames(1);
		}

		static void Frames(int count)
		{
			for (var i = 0; i < count; i++)
				EngineLoop.Frame();
		}

		// Clicks through the lines shown, returning how many there were.
		int ReadAll()
		{
			var lines = 0;
			// Counts clicks for as long as the text box is non-empty, so it returns 0 if nothing
			// is showing. It only stops once the display clears.
			for (; display.gText.text != ""; lines++)
			{
				Input.Click();
				// Twenty frames give the next line time to appear before the text is read again.
				Frames(20);
			}
			return lines;
		}

		void Enter(GameObject trigger)
		{
			// Only the player's collider starts a tale, so the message carries it. The frame lets
			// the display pick the tale up.
			trigger.SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
			Frames(1);
		}

		[Fact]
		public void TalesShowLineByLineWithThePlayerFrozen()
		{
			Assert.Equal(display.texts[6][0], display.gText.text);
			// A walk speed of 0 is how the player is frozen while a tale shows.
			Assert.Equal(0, player.m_WalkSpeed);
			Frames(30);
			// Time alone does not advance the text; only a click does.
			Assert.Equal(display.texts[6][0], display.gText.text);
			Input.Click();
			Frames(20);
			Assert.Equal(display.texts[6][1], display.gText.text);
			Assert.Equal(2, ReadAll());
			// Once the tale is read to the end, the walk speed goes back to 14.
			Assert.Equal(14, player.m_WalkSpeed);

			// A collider other than the player's leaves the display empty.
			markers[2].gameObject.SendMessage("OnTriggerEnter", Add<Collider>("Squirrel"));
			Assert.Equal("", display.gText.text);
			Enter(markers[2].gameObject);
			Assert.Equal(display.texts[2][0], display.gText.text);
			Assert.Equal(0, player.m_WalkSpeed);
			Assert.Equal(1, GameTrigger.triggered);
			// Compares through Unity's equality, under which a destroyed object equals null, so
			// the marker fires only once.
			Assert.True(markers[2] == null);
			Assert.Equal(3, ReadAll());
			Assert.Equal(14, player.m_WalkSpeed);
		}

		[Fact]
		public void ThreeTalesBringTheCentralTriggerAndTheNextDay()
		{
			ReadAll();
			foreach (var marker in markers.Take(3))
			{
				Enter(marker.gameObject);
				// Clicks once per line of each tale, reading it to the end before the next marker.
				for (var line = 0; line < display.texts[marker.triggerId].Length; line++)
				{
					Input.Click();
					Frames(20);
				}
			}
			Assert.Equal(display.texts[7][0], display.gText.text);
			Assert.Equal(0, player.m_WalkSpeed);
			Assert.True(display.centralTriggerDay1.activeSelf);
			// Until the central trigger is used, the markers after the first three stay inactive.
			Assert.All(markers.Skip(3), m => Assert.False(m.gameObject.activeSelf));
			ReadAll();

			// Moves the player away, so that the reset to (1, 2, 3) below is visible.
			player.transform.position = new Vector3(40, 0, 40);
			Enter(display.centralTriggerDay1);
			Assert.Equal(display.texts[8][0], display.gText.text);
			ReadAll();
			Frames(20);
			Assert.True(fader.image.enabled);
			// Twenty frames into the fade, the image is shown and partly opaque.
			Assert.InRange(fader.image.color.a, 0.1f, 1f);
			Frames(200);
			Assert.Equal(new Vector3(1, 2, 3), player.transform.position);
			Assert.All(markers.Skip(3), m => Assert.True(m.gameObject.activeSelf));
			Assert.Equal(display.texts[9][0], display.gText.text);
			Assert.Equal(0, player.m_WalkSpeed);
			ReadAll();

			var quit = false;
			Application.quitting += () => quit = true;
			// Reading the second day's tales brings out centralTriggerDay2. Using it and waiting
			// 200 frames quits the application.
			foreach (var marker in markers.Skip(3))
			{
				Enter(marker.gameObject);
				ReadAll();
			}
			Frames(5);
			Assert.True(display.centralTriggerDay2.activeSelf);
			ReadAll();
			Enter(display.centralTriggerDay2);
			ReadAll();
			Frames(200);
			Assert.True(quit);
		}

		[Fact]
		public void WaterResetsThePlayerAndTheFaderFadesInAndOut()
		{
			Assert.Equal(Color.black.r, fader.image.color.r);
			player.transform.position = new Vector3(9, 9, 9);
			player.transform.eulerAngles = new Vector3(0, 90, 0);
			Camera.main.transform.eulerAngles = new Vector3(20, 0, 0);
			// The water trigger is called directly with a null collider, and it resets position,
			// yaw and camera pitch anyway.
			display.waterTrigger.OnTriggerEnter(null);
			Assert.Equal(new Vector3(1, 2, 3), player.transform.position);
			Assert.Equal(0, player.transform.eulerAngles.y, 3);
			Assert.Equal(0, Camera.main.transform.eulerAngles.x, 3);

			Frames(200);
			// The scene opens on black and, within 200 frames, fades to clear with the image
			// turned off.
			Assert.False(fader.image.enabled);
			Assert.Equal(Color.clear, fader.image.color);
			fader.sceneEnding = true;
			Frames(200);
			Assert.True(fader.image.enabled);
			Assert.True(fader.image.color.a >= 0.95f);
			// Setting sceneEnding fades back to near-opaque and then clears the flag.
			Assert.False(fader.sceneEnding);
		}
	}
}
