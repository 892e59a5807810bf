/*
 * Moves a Rigidbody player from keyboard and mouse each frame: movement keys set velocity along
 * its facing, the mouse turns an object found by name, and the body eases toward that yaw while
 * moving. Space drives a jump state machine that squashes the vertical scale, regrows it on
 * release and then launches upward, until a collision ends the jump.
 */
using UnityEngine;

public class player_script : MonoBehaviour
{
    /// <summary>
    /// Yaw in degrees, built from horizontal mouse movement at 0.1 degrees per pixel.
    /// </summary>
    private float angle = 0;
    private float playerAngle = 0;
    private Rigidbody m_Rigidbody;
    private float m_Speed;
    /// <summary>
    /// Jump phase: 0 ready, 1 crouching while Space is held, 2 regrowing, 3 launching, 4 airborne
    /// until a collision.
    /// </summary>
    private int jump = 0;
    private float scaleCoef = 1.5f;
    private float minScaleCoef = 1f;
    private float scaleDelta = 0;
    private float oldX;
    private float oldY;
    private float angley = 0;
    private GameObject statiiv;
    // Start is called before the first frame update
    void Start()
    {
        m_Rigidbody = GetComponent<Rigidbody>();
        m_Speed = 10f;
        statiiv = GameObject.Find("statiiv");
        Debug.Log(m_Rigidbody.useGravity);
    }

    // Update is called once per frame
    void Update()
    {
        Vector3 velocity = Vector3.zero;

        //Move forward and back
        if(Input.GetKey(KeyCode.UpArrow)||Input.GetKey(KeyCode.W))
        {
            // Moves playerAngle a third of the way toward angle: with angle 30 and playerAngle 0
            // this gives 10. Each held movement key applies it again.
            playerAngle += (angle - playerAngle) / 3;
            if (Input.GetKey(KeyCode.LeftShift))
            {
                velocity += 2*transform.forward * m_Speed;
                m_Rigidbody.velocity = 2*transform.forward * m_Speed;
            }
            else
            {
                velocity += transform.forward*m_Speed;
                m_Rigidbody.velocity = transform.forward*m_Speed;
            }
            
        }
        if (Input.GetKey(KeyCode.DownArrow)|| Input.GetKey(KeyCode.S))
        {
            playerAngle += (angle - playerAngle) / 3;
            velocity += -transform.forward * m_Speed;
            m_Rigidbody.velocity = -transform.forward * m_Speed;
        }

        if (Input.GetKey(KeyCode.A))
        {
            playerAngle += (angle - playerAngle) / 3;
            velocity += -transform.right*m_Speed;
            m_Rigidbody.velocity = -transform.right * m_Speed;
        }
        if (Input.GetKey(KeyCode.D))
        {
            playerAngle += (angle - playerAngle) / 3;
            velocity += transform.right * m_Speed;
            m_Rigidbody.velocity = transform.right * m_Speed;
        }
        if (Input.GetKey(KeyCode.RightArrow))
        {
            transform.Rotate(new Vector3(0, 1, 0) * Time.deltaTime * m_Speed, Space.World);
            playerAngle += 1;
        }
        if (Input.GetKey(KeyCode.LeftArrow))
        {
            playerAngle -= 1;
        }
        
        if (Input.GetKey(KeyCode.Space))
        {
            if (jump == 0)
            {
                jump = 1;
            }
            if(jump == 1)
            {
                if (scaleCoef > minScaleCoef)
                {
                    // At 0.01 per frame, a full crouch from 1.5 down to 1 takes 50 frames.
                    scaleCoef -= 0.01f;
                }
            }

        }
        else
        {
            if(jump == 1)
            {
                jump = 2;
                // Spreads the lost height over about three frames of regrowth. From a full crouch
                // this is about 0.167.
                scaleDelta = (1.5f - scaleCoef) / 3;
            }
        }
        if (jump == 2)
        {
                
            if (scaleCoef < 1.5f)
            {
                scaleCoef = Mathf.Clamp(scaleCoef + scaleDelta, minScaleCoef, 1.5f);
            }else
            {
                jump = 3;
            }
        }
        if (jump == 3)
        {
            // Launch speed grows with crouch depth: 0.167 * 5 * 10 gives about 8.3 units per
            // second.
            velocity += transform.up * scaleDelta * 5 * m_Speed;
            m_Rigidbody.velocity = transform.up * scaleDelta * 5 * m_Speed;
            Debug.Log("lendab " + m_Rigidbody.velocity);
            jump = 4;
        }
        
        transform.localScale = new Vector3(1, scaleCoef, 1);
        float dx = Input.mousePosition.x-oldX;
        float dy = Input.mousePosition.y - oldY;
        angle += dx * 0.1f;
        angley += dy * 0.1f;
        // Overrides any rotation from the Rotate call above, so facing comes only from
        // playerAngle.
        transform.rotation = Quaternion.AngleAxis(playerAngle, Vector3.up);
        Vector3 direction =Vector3.Normalize( new Vector3(angle, angley, 0));
        statiiv.transform.rotation = Quaternion.AngleAxis(angle, Vector3.up);
        oldX = Input.mousePosition.x;
        oldY = Input.mousePosition.y;
        // The summed velocity lets diagonal keys combine and replaces the single-key assignments.
        // With no input the Rigidbody keeps its current velocity.
        if (velocity != Vector3.zero)
        {
            m_Rigidbody.velocity = velocity;
        }
        if (jump != 4)
        {
            // Damping is skipped while airborne so the launch speed lasts until landing.
            m_Rigidbody.velocity *= 0.95f;
        }
    }
    void OnCollisionEnter(Collision collision)
    {
        // Only an airborne jump is reset; collisions in other phases leave the state unchanged.
        if(jump == 4)
        {
            jump = 0;
        }
        
    }
}
