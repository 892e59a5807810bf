using UnityEngine;

public partial class RouletteController : MonoBehaviour {   //MonoBehaviourから継承
	// Use this for initialization
	void Start () {
	}
	// Update is called once per frame
	void Update () {  //フレームごとに呼び出されるメソッド
		//左クリックをすると回転のスピードが10になる
	
		if( Input.GetMouseButtonDown (0 ) ) {
			// A new click resets the speed to 10 even while the wheel is still spinning.
			rotSpeed = 10f;
		}
	Vector3 r;		//ローカル変数。メソッド内でしか使われないので
	r = new Vector3 (0f, 0f, rotSpeed) ;	//r．z = rotSpeedと同じ意味
	transform.Rotate( r ); //z軸の周りに回転させる
	// Scaling by 0.96 each frame makes the speed decay geometrically: 10, 9.6, 9.216. It
	// approaches zero but never reaches it exactly.
	rotSpeed *= 0.96f;	//rotSpeed = rotSpeed * 0.96と同じ
	}
}
