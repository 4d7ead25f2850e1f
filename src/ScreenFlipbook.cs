using UnityEngine;

namespace CyleTia
{
    /// <summary>
    /// Hoja de animacion en la pantalla de las maquinas expendedoras: el Quad se queda
    /// quieto y solo cambian las UVs del mesh para mostrar el frame actual.
    /// </summary>
    public class ScreenFlipbook : MonoBehaviour
    {
        public int columns = 4;
        public int rows = 4;
        public int frameCount = 16;
        public float framesPerSecond = 10f;

        private Mesh mesh;
        private Vector2[] baseUV;
        private Vector2[] uv;
        private int lastFrame = -1;

        void Start()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) { enabled = false; return; }
            // The mesh is copied so UV changes don't reach other objects that share it. OnDestroy
            // destroys this copy.
            mesh = Instantiate(mf.sharedMesh);
            mf.sharedMesh = mesh;
            baseUV = mesh.uv;
            uv = new Vector2[baseUV.Length];
        }

        void Update()
        {
            if (mesh == null) return;
            // The frame comes from global time, and the Max guards against modulo by zero. For
            // example, at 10 fps and t = 2.35 s: 23 % 16 = frame 7.
            int frame = (int)(Time.time * framesPerSecond) % Mathf.Max(1, frameCount);
            if (frame == lastFrame) return;
            lastFrame = frame;
            // columns and rows must be above 0.
            float cw = 1f / columns, ch = 1f / rows;
            int c = frame % columns, r = frame / columns;
            // Frames run from the top row down. For frame 5 on a 4x4 sheet, c = 1 and r = 1,
            // giving offset (0.25, 0.5).
            Vector2 offset = new Vector2(c * cw, 1f - (r + 1f) * ch);
            for (int i = 0; i < uv.Length; i++)
                uv[i] = new Vector2(offset.x + baseUV[i].x * cw, offset.y + baseUV[i].y * ch);
            mesh.uv = uv;
        }

        void OnDestroy()
        {
            if (mesh != null) Destroy(mesh);
        }
    }
}
