/*
 * Runs a gravitational n-body simulation on the GPU and mirrors it with one spawned object per
 * body. Start seeds bodies in a sphere thinned by a noise test and gives them a spin plus random
 * jitter. It then uploads them to a compute buffer and spawns the objects. Each Update re-sends
 * the constants if the changed flag is set, runs the kernel, reads the bodies back and places the
 * objects scaled for display. OnDestroy releases the buffer.
 */
using UnityEngine;


public class NBodyVR : MonoBehaviour {
    [Header("Setup")]
    public ComputeShader cs;

    [Header("Settings")]
    [Tooltip("Settings of the simulation. Most of these can be changed at runtime")]
    public SimulationSettings simulationSettings;
    [Tooltip("Rendering settings. Most of these can be changed at runtime")]
    public RenderingSettings renderingSettings;

    private Body[] bodies;

    /// <summary>
    /// Update reads and clears this flag. Start also sets it so the constants reach the shader on
    /// the first frame.
    /// </summary>
    public bool changed = false; // set this to true whenever a setting is changed
    private ComputeBuffer buffer;

    public GameObject bodyPrefab;
    private Transform[] transforms;

    private void Start() {
        bodies = new Body[simulationSettings.initialParameters.numberOfParticles];
        for (int i = 0; i < bodies.Length; i++) {
            // Each position is redrawn until its noise value beats a random threshold between 0.2
            // and 1.2, so bodies gather where the noise is high and sparse spots are thinned out.
            bodies[i] = new Body();
            // randomly distribute the bodies in a sphere
            bodies[i].position = Random.insideUnitSphere * simulationSettings.initialParameters.radius; // random point in a sphere

            // reject positions using perlin noise
            while (PerlinNoise3D(bodies[i].position.x, bodies[i].position.y, bodies[i].position.z) < UnityEngine.Random.value + 0.2f) {
                bodies[i].position = Random.insideUnitSphere * simulationSettings.initialParameters.radius;
            }
            // Bodies above y = 0 move toward -x and those below toward +x, which spins the cloud
            // about the z axis.
            if (bodies[i].position.y > 0) {
                bodies[i].velocity = Vector3.left * simulationSettings.initialParameters.rotationalVelocity;
            } else {
                bodies[i].velocity = Vector3.right * simulationSettings.initialParameters.rotationalVelocity;
            }
            bodies[i].velocity += Random.insideUnitSphere * simulationSettings.initialParameters.velocity;
        }
        // Six floats per element match Body's two Vector3 fields, so the field order must agree
        // with the kernel's struct.
        int stride = 6 * sizeof(float);
        buffer = new ComputeBuffer(bodies.Length, stride);
        buffer.SetData(bodies);
        cs.SetBuffer(0, "bodies", buffer);
        cs.SetFloat("length", bodies.Length);
        changed = true;

        // transforms[i] always tracks bodies[i], since both arrays share the same index.
        transforms = new Transform[bodies.Length];
        for (int i = 0; i < bodies.Length; i++) {
            GameObject s = GameObject.Instantiate(bodyPrefab);
            transforms[i] = s.transform;
            transforms[i].position = bodies[i].position;
        }
    }
    public void Update() {
        if (changed) {
            // dt and gravConst keep their last values in the shader, so they are only re-sent when
            // a setting has changed.
            cs.SetFloat("dt", simulationSettings.deltaT);
            cs.SetFloat("gravConst", simulationSettings.gravityConstant);
            changed = false;
        }
        // Dispatches length/100 groups, rounded up, so this only matches the kernel if its thread
        // group is 100 wide; the last group also covers a remainder below 100 bodies.
        cs.Dispatch(0, (bodies.Length + 99) / 100, 1, 1);
        // The whole buffer is read back every frame, and this waits for the GPU to finish the
        // dispatch.
        buffer.GetData(bodies);
        for (int i = 0; i < bodies.Length; i++) {
            // Scale only affects the displayed positions, while the simulation stays in raw units.
            // A body at the seed radius of 10000 is drawn 15 units out at scale 0.0015.
            transforms[i].position = bodies[i].position * renderingSettings.scale;
        }
    }

    /// <summary>
    /// Unity calls this when inspector values change, so edits made in the editor reach the shader
    /// on the next Update.
    /// </summary>
    private void OnValidate() {
        changed = true;
    }
    private void OnDestroy() {
        buffer.Dispose();
    }

    [System.Serializable]
    public class SimulationSettings {
        [Tooltip("These cannot be changed at runtime")]
        public InitialParameters initialParameters;
        [Tooltip("Gravitational constant of this universe")]
        public float gravityConstant = 0.02f;
        [Tooltip("Time between timesteps")]
        public float deltaT = 1000f;
        [System.Serializable]
        public class InitialParameters {
            [Tooltip("The number of bodies to use in the simulation")]
            public int numberOfParticles = 70000;
            [Tooltip("Radius of the sphere in which particles are randomly distributed")]
            public float radius = 10000f;
            [Tooltip("Maximum random start velocity of a particle")]
            public float velocity = 0.05f;
            [Tooltip("Added rotational velocity")]
            public float rotationalVelocity = 0.1f;
        }
    }
    [System.Serializable]
    public class RenderingSettings {
        [Tooltip("Scale factor of the render")]
        public float scale = 0.0015f;
    }
    [System.Serializable]
    public struct Body {
        public Vector3 position;
        public Vector3 velocity;
    }
    #region noise
    /// <summary>
    /// Approximates 3D noise by multiplying 2D Perlin samples over all six ordered axis pairs.
    /// Dividing by 1000 makes features span roughly a thousand units. The y and z offsets keep axis
    /// pairs from sampling identical points where coordinates are equal.
    /// </summary>
    public static float PerlinNoise3D(float x, float y, float z) {
        x /= 1000;
        y /= 1000;
        z /= 1000;
        y += 8.56f;
        z += 92.132f;
        float xy = _perlin3DFixed(x, y);
        float xz = _perlin3DFixed(x, z);
        float yz = _perlin3DFixed(y, z);
        float yx = _perlin3DFixed(y, x);
        float zx = _perlin3DFixed(z, x);
        float zy = _perlin3DFixed(z, y);
        return xy* xz* yz* yx* zx* zy;
    }
    /// <summary>
    /// Maps a Perlin sample through sin(π·p): 0.5 gives the peak of 1, while 0 or 1 give 0.
    /// </summary>
    static float _perlin3DFixed(float a, float b) {
        return Mathf.Sin(Mathf.PI * Mathf.PerlinNoise(a, b));
    }
    #endregion
}
