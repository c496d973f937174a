/*
 * Unity asset type holding one serialized list of strings.
 */
using System.Collections.Generic;
using UnityEngine;

public class StateScriptable : ScriptableObject
{
    public List<string> TextsList;
}
