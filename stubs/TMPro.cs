// Stand-in for TextMesh Pro: a text component that keeps its text, so that a run can print it.
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : Component
    {
        public string text = "";
    }
}
