// Stand-in for Unity's engine (UnityEngine): the built-in primitive objects. Written from the game's calls; not Unity's code.
namespace UnityEngine
{
    public sealed partial class GameObject
    {
        static Material s_DefaultMaterial;

        /// <summary>A game object named after the type with a mesh (no vertices, the primitive's bounds), a renderer with the default material and a matching collider (a thin box for Plane and Quad).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Sphere: size = Vector3.one; break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
                case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
                default: size = Vector3.one; break;
            }
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>().radius = 0.5f; break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.radius = 0.5f;
                    capsule.height = 2f;
                    break;
                default: go.AddComponent<BoxCollider>().size = Vector3.Max(size, new Vector3(0.01f, 0.01f, 0.01f)); break;
            }
            return go;
        }
    }
}
