// Stand-in for ManaShield: pending types.
using UnityEngine;
namespace ManaShield { public static class ManaShieldApi { } }
namespace ManaShield.Shield { public class ManaShieldBubble : MonoBehaviour { } }
