/*
 * Plays scene scripts built by Scenes.Scenes in the simulated engine loop. Each test builds its
 * objects, calls EngineLoop.Play, feeds input or sends Unity messages directly with SendMessage,
 * steps frames and checks transforms, velocities and events. The constructor resets the loop and
 * seeds Random with 7 before every test (xUnit makes a new instance per test). No scene objects
 * carry over between tests, and random draws repeat from run to run.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using Xunit;
using static Scenes.Scenes;

namespace Tests
{
	public class GameScriptTests
	{
		/// <summary>
		/// Without the reset, objects from an earlier test would keep receiving frames; without the
		/// seed, random values would change between runs.
		/// </summary>
		public GameScriptTests()
		{
			EngineLoop.Reset();
			UnityEngine.Random.InitState(7);
		}

		static void Frames(int count)
		{
			for (var i = 0; i < count; i++)
				EngineLoop.Frame();
		}

		[Fact]
		public void RouletteSpinsFromAClickAndDecays()
		{
			var roulette = Roulette();
			EngineLoop.Play();
			Frames(1);
			// The roulette stays still until a click.
			Assert.Equal(0, roulette.transform.eulerAngles.z, 3);
			Input.Click();
			Frames(2);
			// One click followed by two frames turns it by 19.6 degrees.
			Assert.Equal(19.6f, roulette.transform.eulerAngles.z, 3);
		}

		[Fact]
		public void PlayerMovesJumpsAndTurnsTheStand()
		{
			var player = Player();
			var body = player.GetComponent<Rigidbody>();
			EngineLoop.Play();
			Input.PressKey(KeyCode.W);
			Frames(1);
			// Holding W gives a forward speed of 9.5.
			Assert.Equal(new Vector3(0, 0, 9.5f), body.velocity);
			Input.PressKey(KeyCode.LeftShift);
			Frames(1);
			// Adding Left Shift doubles it, from 9.5 to 19.
			Assert.Equal(new Vector3(0, 0, 19f), body.velocity);
			Input.ReleaseKey(KeyCode.W);
			Input.ReleaseKey(KeyCode.LeftShift);

			Input.PressKey(KeyCode.Space);
			Frames(30);
			// Holding Space for 30 frames squashes the player to a height scale of 1.2.
			Assert.Equal(1.2f, player.transform.localScale.y, 3);
			Input.ReleaseKey(KeyCode.Space);
			Frames(5);
			// Five frames after release, the scale is 1.5 and the upward speed is 5, written here
			// as 0.1 * 5 * 10.
			Assert.Equal(1.5f, player.transform.localScale.y, 3);
			Assert.Equal(0.1f * 5 * 10, body.velocity.y, 3);
			Frames(3);
			// Three frames later the upward speed is still 5.
			Assert.Equal(5f, body.velocity.y, 3);

			// After a collision, moving the mouse to x = 300 slows the rise and turns the stand
			// named statiiv to 30 degrees of yaw.
			player.gameObject.SendMessage("OnCollisionEnter", new Collision());
			Input.mousePosition = new Vector3(300, 0, 0);
			Frames(1);
			Assert.True(body.velocity.y < 5f);
			Assert.Equal(30f, GameObject.Find("statiiv").transform.eulerAngles.y, 3);
		}

		[Fact]
		public void FanPushesSidewaysAndUp()
		{
			const float power = 50f;
			var fan = Fan(-2f, out var body);
			EngineLoop.Play();
			Frames(1);
			fan.gameObject.SendMessage("OnTriggerStay2D", body.GetComponent<Collider2D>());
			Assert.Equal(power, fan.FanPower);
			// One trigger-stay message pushes sideways by power × fixed step. The upward push uses
			// 25, half of the 50 power.
			Assert.Equal(power * Time.fixedDeltaTime, body.velocity.x, 3);
			Assert.Equal(25 * Time.fixedDeltaTime, body.velocity.y, 3);
		}

		[Fact]
		public void WheelSpinsOnAHitAndCarriagesFollowOrHold()
		{
			var wheel = Wheel(out var carriage, out var rightCarriage);
			EngineLoop.Play();
			Frames(1);
			// Before any hit, the wheel does not turn.
			Assert.Equal(0, wheel.transform.eulerAngles.y, 3);
			wheel.gameObject.SendMessage("OnControllerColliderHit", new ControllerColliderHit { gameObject = new GameObject("Rock") });
			Frames(1);
			// A hit from an object other than the wheel itself does not start the spin.
			Assert.Equal(0, wheel.transform.eulerAngles.y, 3);

			wheel.gameObject.SendMessage("OnControllerColliderHit", new ControllerColliderHit { gameObject = wheel.gameObject });
			Frames(1);
			var first = wheel.transform.eulerAngles.y;
			Frames(1);
			var second = wheel.transform.eulerAngles.y - first;
			// After a hit on the wheel's own object, the first frame turns it by 9 to 10 degrees.
			// The second frame turns it by no more than the first, so the spin slows.
			Assert.InRange(first, 9f, 10f);
			Assert.InRange(second, 9f, first);
			// The carriage's local z mirrors the wheel's yaw (360 minus yaw), which cancels the
			// wheel's spin.
			Assert.Equal(360 - wheel.transform.eulerAngles.y, carriage.transform.localEulerAngles.z, 2);
			// The wheel's spin turns the right carriage, as its parent would; the next frame turns it back.
			rightCarriage.transform.rotation = wheel.transform.rotation * rightCarriage.transform.rotation;
			Frames(1);
			Assert.Equal(30f, rightCarriage.transform.eulerAngles.y, 3);
		}

		[Fact]
		public void StickTriggerAndGripMoveTheRig()
		{
			var movement = Rig(out var root);
			// The camera faces 90 degrees about up, so the stick direction is taken relative to a
			// turned view.
			movement.cam.transform.rotation = Quaternion.AngleAxis(90, Vector3.up);
			EngineLoop.Play();
			movement.controller.inputDevice.SetFeatureValue(CommonUsages.primary2DAxis, new Vector2(0.5f, 1));
			movement.controller.inputDevice.SetFeatureValue(CommonUsages.trigger, 1f);
			movement.controller.inputDevice.SetFeatureValue(CommonUsages.grip, 0.25f);
			Frames(60);
			// Stick (0.5, 1), full trigger and a quarter grip, held for 60 frames, bring the rig
			// root to (2, 1.5, -1).
			Assert.Equal(new Vector3(2, 1.5f, -1), root.position);
		}

		[Fact]
		public void ButtonPressesOnlyForHands()
		{
			var button = Button(out var hand);
			var fired = 0;
			button.buttonEvent.AddListener(() => fired++);
			// Scale 2 on every axis is the rest size that the press and release scale from.
			button.transform.localScale = new Vector3(2, 2, 2);
			EngineLoop.Play();
			Frames(1);
			button.gameObject.SendMessage("OnTriggerEnter", Add<Collider>("Elbow"));
			// A collider named Elbow does not press the button.
			Assert.Equal(0, fired);
			button.gameObject.SendMessage("OnTriggerEnter", hand);
			Assert.Equal(1, fired);
			// A hand press fires the event once and scales the button by 1.2 in x and y and 0.8 in
			// z: (2, 2, 2) becomes (2.4, 2.4, 1.6).
			Assert.Equal(new Vector3(2.4f, 2.4f, 1.6f), button.transform.localScale);
			button.gameObject.SendMessage("OnTriggerExit", hand);
			// Exit puts the scale back exactly to its rest size.
			Assert.Equal(new Vector3(2, 2, 2), button.transform.localScale);
		}

		[Fact]
		public void NBodyPlacesBodiesAndTheWristPanelSetsParameters()
		{
			var setter = NBody(out var nbody, out var computeTest);
			// A cloud wide enough for ComputeTest's noise to vary.
			computeTest.startSize = 10000;
			EngineLoop.Play();
			Frames(1);
			// Each body and point lies inside its radius, where the noise reached the threshold, and moves with the spin of its half.
			void Placed(Vector3 position, Vector3 velocity, float radius, float spin, float jitter, float noise)
			{
				// The tiny tolerance on the radius only absorbs float rounding.
				Assert.InRange(position.magnitude, 0, radius * 1.00001f);
				Assert.True(noise >= 0.2f);
				// Upper-half bodies (y > 0) should move left at the spin speed and lower-half
				// bodies right. The jitter bounds how far the actual velocity may differ.
				Assert.InRange((velocity - (position.y > 0 ? Vector3.left : Vector3.right) * spin).magnitude, 0, jitter * 1.0001f);
			}
			var initial = nbody.simulationSettings.initialParameters;
			foreach (var b in Field<NBodyVR.Body[]>(nbody, "bodies"))
				Placed(b.position, b.velocity, initial.radius, initial.rotationalVelocity, initial.velocity, NBodyVR.PerlinNoise3D(b.position.x, b.position.y, b.position.z));
			var points = Field<ComputeTest.Point[]>(computeTest, "points");
			foreach (var p in points)
				Placed(p.position, p.velocity, computeTest.startSize, computeTest.startVRotation, computeTest.startV, ComputeTest.PerlinNoise3D(p.position.x, p.position.y, p.position.z));
			var body = GameObject.Find("Body(Clone)").transform;
			var placed = body.position * (1 / nbody.renderingSettings.scale);
			// Both compute kernels get length 200, and the n-body kernel gets a gravity constant
			// of 0.02.
			Assert.Equal(0.02f, nbody.cs.floats["gravConst"], 5);
			Assert.Equal(200, nbody.cs.floats["length"]);
			Assert.Equal(200, computeTest.cs.floats["length"]);
			// The wrist panel stays hidden until the wrist is turned.
			Assert.False(setter.ui.activeSelf);

			setter.SetParameter("gravityConstant+");
			setter.SetParameter("deltaT-");
			setter.SetParameter("scale+");
			// Each + or - moves a parameter by one step: gravity 0.02 becomes 0.021, and scale
			// 0.0015 becomes 0.0025.
			Assert.Equal("0.021", setter.gravityText.text);
			Assert.Equal("995", setter.deltaTText.text);
			Assert.Equal("" + (0.0015f + 0.001f), setter.scaleText.text);
			// Turning the wrist to z = 180 shows the panel on the next frame.
			setter.transform.eulerAngles = new Vector3(0, 0, 180);
			Frames(1);
			Assert.True(setter.ui.activeSelf);
			// The new time step reaches the kernel only after a frame.
			Assert.Equal(995f, nbody.cs.floats["dt"]);
			// placed is the body's position with the old scale divided out. After the frame, the
			// body sits at that position times the new scale, 0.0025.
			Assert.Equal(placed * 0.0025f, body.position);

			// The positions the kernel writes come back to ComputeTest's points.
			var moved = points.Select(p => new ComputeTest.Point { position = p.position + Vector3.up }).ToArray();
			Field<ComputeBuffer>(computeTest, "buffer").SetData(moved);
			Frames(1);
			// Reading the buffer back moves each point's transform to the position written into
			// the buffer.
			Assert.Equal(moved.Select(p => p.position), Field<Transform[]>(computeTest, "transforms").Select(t => t.position));
		}

		[Fact]
		public void LoaderLoadsByNameAndWaitsForActivation()
		{
			var loader = Loader(out var allow, out var transition, out var animator);
			EngineLoop.Play();
			loader.LoadScene();
			// LoadScene switches to Scene2 at once.
			Assert.Equal("Scene2", SceneManager.GetActiveScene().name);
			SceneManager.LoadScene("Menu");
			loader.LoadSceneAsyncAdditive();
			Frames(5);
			// The additive async load holds off activation, so Menu stays active for five frames.
			Assert.Equal("Menu", SceneManager.GetActiveScene().name);
			allow.PublishAllowSceneActivationEvent();
			Frames(2);
			// Publishing the allow event lets the held load finish within two frames.
			Assert.Equal("Scene2", SceneManager.GetActiveScene().name);
			transition.TriggerExitAnimation();
			Assert.Equal(new[] { "TriggerExitAnimation" }, animator.triggers);
		}

		[Fact]
		public void SpawnCharacterInstantiatesTheArcher()
		{
			var manager = Characters();
			EngineLoop.Play();
			// Index 3 spawns the Archer prefab.
			manager.SpawnCharacter(3);
			Assert.NotNull(GameObject.Find("Archer(Clone)"));
		}
	}
}
