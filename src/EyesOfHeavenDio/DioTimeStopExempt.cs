/*
 * Empty marker component: DioTimeWorld leaves alone any object that carries it or has an ancestor
 * that carries it.
 */
using UnityEngine;
namespace EyesOfHeavenDio {
 public sealed class DioTimeStopExempt:MonoBehaviour {}
}
