// Stand-in for UnityEngine.Renderer, MeshRenderer and MeshFilter (what puts a mesh on screen).
// They hold their mesh, materials and sorting settings; nothing is drawn. Renderer.material
// makes the renderer's own copy of the shared material on first use, as Unity does.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] sharedMaterialArray = new Material[0];
        private bool ownsMaterials;
        private bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set { enabledValue = value; }
        }

        public bool isVisible
        {
            get { return enabledValue && gameObject != null && gameObject.activeInHierarchy; }
        }

        public Material sharedMaterial
        {
            get { return sharedMaterialArray.Length > 0 ? sharedMaterialArray[0] : null; }
            set
            {
                if (sharedMaterialArray.Length == 0)
                {
                    sharedMaterialArray = new Material[1];
                }
                sharedMaterialArray[0] = value;
                ownsMaterials = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])sharedMaterialArray.Clone(); }
            set
            {
                sharedMaterialArray = value == null ? new Material[0] : (Material[])value.Clone();
                ownsMaterials = false;
            }
        }

        public Material material
        {
            get
            {
                MakeOwnMaterials();
                return sharedMaterialArray.Length > 0 ? sharedMaterialArray[0] : null;
            }
            set
            {
                sharedMaterial = value;
                ownsMaterials = true;
            }
        }

        public Material[] materials
        {
            get
            {
                MakeOwnMaterials();
                return (Material[])sharedMaterialArray.Clone();
            }
            set
            {
                sharedMaterials = value;
                ownsMaterials = true;
            }
        }

        private void MakeOwnMaterials()
        {
            if (ownsMaterials)
            {
                return;
            }
            for (int i = 0; i < sharedMaterialArray.Length; i++)
            {
                if (sharedMaterialArray[i] != null)
                {
                    Material copy = new Material(sharedMaterialArray[i]);
                    copy.name = sharedMaterialArray[i].name + " (Instance)";
                    sharedMaterialArray[i] = copy;
                }
            }
            ownsMaterials = true;
        }

        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public bool receiveShadows { get; set; }
        public bool castShadows { get; set; }
        public bool useLightProbes { get; set; }

        public virtual Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds local = filter.sharedMesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 mn = local.min;
                Vector3 mx = local.max;
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mn.x, mn.y, mn.z)));
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mx.x, mn.y, mn.z)));
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mn.x, mx.y, mn.z)));
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mx.x, mx.y, mn.z)));
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mn.x, mn.y, mx.z)));
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mx.x, mn.y, mx.z)));
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mn.x, mx.y, mx.z)));
                world.Encapsulate(m.MultiplyPoint3x4(new Vector3(mx.x, mx.y, mx.z)));
                return world;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
        }

        private MaterialPropertyBlock propertyBlock;
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        private Mesh meshValue;

        public Mesh sharedMesh
        {
            get { return meshValue; }
            set { meshValue = value; }
        }

        /// <summary>The filter's mesh; an empty one is made if there is none yet.</summary>
        public Mesh mesh
        {
            get
            {
                if (meshValue == null)
                {
                    meshValue = new Mesh();
                }
                return meshValue;
            }
            set { meshValue = value; }
        }
    }
}
