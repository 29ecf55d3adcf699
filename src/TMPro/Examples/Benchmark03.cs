/*
 * Spawns NumberOfNPC text objects at the origin on start, each showing "@" at size 96 in opaque
 * yellow, using TextMeshPro when SpawnType is 0 and Unity's legacy TextMesh with TheFont for any
 * other value.
 */
using UnityEngine;
using TMPro;


namespace TMPro.Examples
{
    public class Benchmark03 : MonoBehaviour
    {
        public int SpawnType = 0;
        public int NumberOfNPC = 12;
        public Font TheFont;

        void Awake()
        {
        }

        void Start()
        {
            for (int i = 0; i < NumberOfNPC; i++)
            {
                if (SpawnType == 0)
                {
                    GameObject new_GO = new GameObject();
                    new_GO.transform.position = new Vector3(0, 0, 0);

                    TextMeshPro text = new_GO.AddComponent<TextMeshPro>();

                    text.alignment = TextAlignmentOptions.Center;
                    text.fontSize = 96;
                    text.text = "@";
                    text.color = new Color32(255, 255, 0, 255);
                }
                else
                {
                    GameObject new_GO = new GameObject();
                    new_GO.transform.position = new Vector3(0, 0, 0);

                    TextMesh text = new_GO.AddComponent<TextMesh>();

                    // TextMesh draws with its renderer's material, so the font's material is
                    // assigned along with the font; TheFont must be set for this branch.
                    text.GetComponent<Renderer>().sharedMaterial = TheFont.material;
                    text.font = TheFont;
                    text.anchor = TextAnchor.MiddleCenter;
                    text.fontSize = 96;
                    text.color = new Color32(255, 255, 0, 255);
                    text.text = "@";
                }
            }
        }
    }
}
