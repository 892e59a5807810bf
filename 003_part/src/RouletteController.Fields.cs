using UnityEngine;

public partial class RouletteController : MonoBehaviour {
	// 回転のスピード (the wheel's spin per frame, in degrees about z); at rest until clicked.
	float rotSpeed = 0f;
}
