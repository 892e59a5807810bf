/*
 * Seeds a cloud of points, advances them with a compute shader each frame and mirrors their
 * positions onto spawned GameObjects. Start places points inside a sphere where a noise value
 * beats a random threshold, uploads them to a buffer and spawns one object per point. LateUpdate
 * pushes any changed parameters, dispatches the kernel, reads positions back and moves the
 * objects.
 */
using UnityEngine;
using System;

public class ComputeTest : MonoBehaviour
{
    public ComputeShader cs;

    private RenderTexture texture;


    [Serializable]
    public struct Point
    {
        public Vector3 position;
        public Vector3 velocity;

    }

    public int numPoints = 30000;

    private Point[] points;

    private ComputeBuffer buffer;

    private bool changed;

    [Space]

    public float gravConst = 0.0001f;

    public float dt = 10f;

    public float scale = 1f;

    public float startSize = 100f;

    public float startV = 0.02f;

    public float startVRotation = 0.05f;

    public GameObject go;

    private Transform[] transforms;

    void Start()
    {
        //initialize
        points = new Point[numPoints];

        for (int i = 0; i < points.Length; i++)
        {
            points[i] = new Point();
            points[i].position = UnityEngine.Random.insideUnitSphere * startSize;
            // Rejection sampling: a position is kept only once the noise exceeds a random value
            // plus 0.2, so points gather where the noise is high.
            while (PerlinNoise3D(points[i].position.x, points[i].position.y, points[i].position.z) < UnityEngine.Random.value + .2f)
            {
                points[i].position = UnityEngine.Random.insideUnitSphere * startSize;
            }

            // Above y = 0 points drift left and below they drift right, which starts the cloud
            // turning about the z axis.
            if (points[i].position.y > 0)
            {
                points[i].velocity = Vector3.left * startVRotation;
            }
            else
            {
                points[i].velocity = Vector3.right * startVRotation;
            }

            points[i].velocity += UnityEngine.Random.insideUnitSphere * startV;
        }


        // Two Vector3 fields of three 4-byte floats each, which must match the layout of Point.
        int stride = 6*4;

        buffer = new ComputeBuffer(points.Length, stride);
        buffer.SetData(points);

        cs.SetBuffer(0, "bodies", buffer);

        cs.SetFloat("length", points.Length);

        changed = true;



        // Instantiate objects
        transforms = new Transform[numPoints];
        for (int i = 0; i < numPoints; i++)
        {
            var go1 = Instantiate(go);
            transforms[i] = go1.transform;
            transforms[i].position = points[i].position;
        }

    }

    public void LateUpdate()
    {
      
        // Parameters are re-sent only after Start or an inspector edit, since OnValidate sets
        // changed.
        if(changed){
            cs.SetFloat("dt", dt);
            cs.SetFloat("gravConst", gravConst);
            cs.SetFloat("scale", scale);
            changed = false;
        }
        // Rounded up, so 30000 points give 300 groups and a remainder below 100 points gets a
        // group of its own.
        cs.Dispatch(0, (points.Length + 99)/100, 1, 1);
        // Blocks until the GPU data is available, then overwrites points with the simulated state.
        buffer.GetData(points);
        
        for (int i = 0; i < numPoints; i++)
        {

            transforms[i].position = points[i].position;
        }
    }

    void OnValidate()
    {
        changed = true;
    }

    void OnDestroy()
    {
        buffer.Dispose();
    }

    public static float PerlinNoise3D(float x, float y, float z)
    {
        // Shrinks the coordinates and offsets y and z so each axis pair samples a different area
        // of the noise.
        x /= 1000;
        y /= 1000;
        z /= 1000;
        y += 8.56f;
        z += 92.132f;
        float AB = _perlin3DFixed(x, y);
        float BC = _perlin3DFixed(y, z);
        float AC = _perlin3DFixed(x, z);

        float BA = _perlin3DFixed(y, x);
        float CB = _perlin3DFixed(z, y);
        float CA = _perlin3DFixed(z, x);

        float ABC = AB * BC * AC * BA * CB * CA;
        return ABC;
    }

    private static float _perlin3DFixed(float a, float b)
    {
        // Maps a noise value of 0.5 to 1, so the product in PerlinNoise3D is 1 only where all six
        // samples are 0.5.
        return Mathf.Sin(Mathf.PI * Mathf.PerlinNoise(a, b));
    }
}
