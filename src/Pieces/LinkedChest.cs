using UnityEngine;

namespace YggdrasilNetwork.Pieces
{
    /// <summary>
    /// Marcador del baúl enlazado a un núcleo.
    /// </summary>
    public class LinkedChest : MonoBehaviour
    {
    }
}
