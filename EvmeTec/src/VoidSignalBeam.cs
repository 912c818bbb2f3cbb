using UnityEngine;

namespace EvmeTec
{
    /// <summary>
    /// The Void battery prefab carries a signal beam meant for the battery event; the donation altar
    /// built from it does not show one.
    /// </summary>
    public static class VoidSignalBeam
    {
        public static void Remove(GameObject altar)
        {
            // Copied first, because destroying a child changes the list being walked.
            Transform[] children = new Transform[altar.transform.childCount];
            for (int index = 0; index < children.Length; index++)
            {
                children[index] = altar.transform.GetChild(index);
            }
            foreach (Transform child in children)
            {
                if (child.gameObject.name.Contains("Beam"))
                {
                    Object.Destroy(child.gameObject);
                }
            }
        }
    }
}
