/*
 * Shared delegate and enum types.
 */
using UnityEngine;

public delegate void ClieckCallback();
/// <summary>
/// The signature LogStruct stores in Cabblack and its consumers invoke with an entry's text, trace
/// and type.
/// </summary>
public delegate void DebugMessage(string logString, string stackTrace, LogType type);
/// <summary>
/// LoadMsg passes its stored per-button parameter to this callback.
/// </summary>
public delegate void UpdateAssetsCallback(object parm);
public delegate void MoveCallback(UITexture t, bool reset, bool bDirection);

public enum eTaskState
{
    None = 0,
    SetDecode,
    LoadPack,
    CompressPack,
    Completed,      
    Error,
}

public enum eAssetTaskType
{
    Update = 0,     // 更新
    New,            // 新建
    FoeceUpdate,    // 强制更新
}

public enum eCheckLoadType
{
    None = 0,
    Level,               // 等级
    EquipLevel,          // 装备等级
    Chapter,             // 关卡
    PetID,               // 宠物
    MountID,             // 坐骑
}
