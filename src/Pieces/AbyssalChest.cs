using UnityEngine;

namespace YggdrasilNetwork.Pieces
{
    /// <summary>
    /// Marcador del baúl abismal.
    /// </summary>
    public class AbyssalChest : MonoBehaviour
    {
    }
}
