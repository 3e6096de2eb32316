// Stand-in for UnityEngine.Material and UnityEngine.Shader (how a renderer draws). A Material keeps
// its shader, colours, textures, numbers and keywords by property name; Shader.Find always
// answers with a shader of that name. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly List<string> propertyNames = new List<string>();

        private Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name)
        {
            lock (shaders)
            {
                Shader shader;
                if (!shaders.TryGetValue(name, out shader))
                {
                    shader = new Shader(name);
                    shaders[name] = shader;
                }
                return shader;
            }
        }

        public bool isSupported { get { return true; } }

        public int renderQueue { get; set; } = 2000;

        public int maximumLOD { get; set; } = -1;

        public static int PropertyToID(string name)
        {
            lock (propertyIds)
            {
                int id;
                if (!propertyIds.TryGetValue(name, out id))
                {
                    id = propertyNames.Count;
                    propertyNames.Add(name);
                    propertyIds[name] = id;
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (propertyIds)
            {
                return id >= 0 && id < propertyNames.Count ? propertyNames[id] : string.Empty;
            }
        }

        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
        public static void SetGlobalVector(string name, Vector4 value) { }
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colorValues = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textureValues = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> floatValues = new Dictionary<string, float>();
        private readonly Dictionary<string, Vector4> vectorValues = new Dictionary<string, Vector4>();
        private readonly Dictionary<string, Matrix4x4> matrixValues = new Dictionary<string, Matrix4x4>();
        private readonly Dictionary<string, Vector2> offsetValues = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> scaleValues = new Dictionary<string, Vector2>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int renderQueueValue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            renderQueueValue = source.renderQueueValue;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public int renderQueue
        {
            get { return renderQueueValue >= 0 ? renderQueueValue : (shader != null ? shader.renderQueue : 2000); }
            set { renderQueueValue = value; }
        }

        public string[] shaderKeywords
        {
            get { return new List<string>(keywords).ToArray(); }
            set
            {
                keywords.Clear();
                if (value != null)
                {
                    keywords.UnionWith(value);
                }
            }
        }

        public int passCount { get { return 1; } }

        public bool HasProperty(string name) { return true; }
        public bool HasProperty(int nameID) { return true; }

        public void SetColor(string name, Color value) { colorValues[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IdToName(nameID), value); }

        public Color GetColor(string name)
        {
            Color c;
            return colorValues.TryGetValue(name, out c) ? c : Color.white;
        }

        public Color GetColor(int nameID) { return GetColor(Shader.IdToName(nameID)); }

        public void SetTexture(string name, Texture value) { textureValues[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IdToName(nameID), value); }

        public Texture GetTexture(string name)
        {
            Texture t;
            return textureValues.TryGetValue(name, out t) ? t : null;
        }

        public Texture GetTexture(int nameID) { return GetTexture(Shader.IdToName(nameID)); }

        public void SetTextureOffset(string name, Vector2 value) { offsetValues[name] = value; }

        public Vector2 GetTextureOffset(string name)
        {
            Vector2 v;
            return offsetValues.TryGetValue(name, out v) ? v : Vector2.zero;
        }

        public void SetTextureScale(string name, Vector2 value) { scaleValues[name] = value; }

        public Vector2 GetTextureScale(string name)
        {
            Vector2 v;
            return scaleValues.TryGetValue(name, out v) ? v : Vector2.one;
        }

        public void SetFloat(string name, float value) { floatValues[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IdToName(nameID), value); }

        public float GetFloat(string name)
        {
            float f;
            return floatValues.TryGetValue(name, out f) ? f : 0f;
        }

        public float GetFloat(int nameID) { return GetFloat(Shader.IdToName(nameID)); }

        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int nameID) { return (int)GetFloat(nameID); }

        public void SetVector(string name, Vector4 value) { vectorValues[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IdToName(nameID), value); }

        public Vector4 GetVector(string name)
        {
            Vector4 v;
            return vectorValues.TryGetValue(name, out v) ? v : Vector4.zero;
        }

        public Vector4 GetVector(int nameID) { return GetVector(Shader.IdToName(nameID)); }

        public void SetMatrix(string name, Matrix4x4 value) { matrixValues[name] = value; }

        public Matrix4x4 GetMatrix(string name)
        {
            Matrix4x4 m;
            return matrixValues.TryGetValue(name, out m) ? m : Matrix4x4.identity;
        }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }

        public bool SetPass(int pass) { return true; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            Copy(mat.colorValues, colorValues);
            Copy(mat.textureValues, textureValues);
            Copy(mat.floatValues, floatValues);
            Copy(mat.vectorValues, vectorValues);
            Copy(mat.matrixValues, matrixValues);
            Copy(mat.offsetValues, offsetValues);
            Copy(mat.scaleValues, scaleValues);
            keywords.Clear();
            keywords.UnionWith(mat.keywords);
        }

        private static void Copy<T>(Dictionary<string, T> from, Dictionary<string, T> to)
        {
            to.Clear();
            foreach (KeyValuePair<string, T> entry in from)
            {
                to[entry.Key] = entry.Value;
            }
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool isEmpty { get { return values.Count == 0; } }

        public void Clear() { values.Clear(); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void SetVector(string name, Vector4 value) { values[name] = value; }

        public Color GetColor(string name)
        {
            object v;
            return values.TryGetValue(name, out v) && v is Color ? (Color)v : Color.clear;
        }

        public float GetFloat(string name)
        {
            object v;
            return values.TryGetValue(name, out v) && v is float ? (float)v : 0f;
        }

        public Texture GetTexture(string name)
        {
            object v;
            return values.TryGetValue(name, out v) ? v as Texture : null;
        }

        public Vector4 GetVector(string name)
        {
            object v;
            return values.TryGetValue(name, out v) && v is Vector4 ? (Vector4)v : Vector4.zero;
        }
    }
}
