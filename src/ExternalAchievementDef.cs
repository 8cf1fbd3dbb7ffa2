/*
 * Holds how an internal game stat maps to an external achievement: the stat's name, the amount
 * needed and the Xbox achievement id. ReadData sets each of these only when its key is present;
 * otherwise the text values stay empty and the amount stays 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

/// <summary>
/// External Achievement DEF
/// </summary>
public class ExternalAchievementDef : DataDef
{
    double requiredAmount;
    string internalStatName = string.Empty;
    string xboxID = string.Empty;

    public ExternalAchievementDef()
        : base(null)
    {
    }

    public string InternalStatName
    {
        get { return internalStatName; }
    }

    public double RequiredAmount
    {
        get { return requiredAmount; }
    }

    public string XboxID
    {
        get
        {
            return xboxID;
        }
    }

    public override void ReadData(Dictionary<string, object> data)
    {
        if (data.ContainsKey("id"))
        {
            ID = SafeRead.Int(data, "id");
        }

        if (data.ContainsKey("stat_name"))
        {
            internalStatName = SafeRead.GetString(data, "stat_name");
        }

        if (data.ContainsKey("xbox_achievement_id"))
        {
            xboxID = SafeRead.GetString(data, "xbox_achievement_id");
        }

        if (data.ContainsKey("required_amount"))
        {
            requiredAmount = SafeRead.Double(data, "required_amount");
        }
    }
}
