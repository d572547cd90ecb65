/*
 * Connection transports for device setup, and an on/off state for bone control.
 */
using UnityEngine;


public enum MoxiConnectionMode
{
    USB,
    WIFI,
    AUTO,
}

public enum eBoneControlStatus
{
    ENABLE,
    DISABLE
}
