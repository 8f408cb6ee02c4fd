/*
 * Gives the installation a device id that lasts across starts, registers it with the server, and
 * opens an SMS invitation written in the player's language. RegisterDevice sends the id without
 * waiting for an answer.
 */
using System;
using GameSparks.Api.Requests;
using UnityEngine;

public class DeviceManager : MonoBehaviour
{
    public static DeviceManager Instance;

    public string DeviceId { get; private set; }

    private void Awake()
    {
        Instance = this;
        // An empty string means no id is stored yet, so a new one is made and saved once.
        DeviceId = PlayerPrefs.GetString("DeviceId", string.Empty);
        if (DeviceId == string.Empty)
        {
            DeviceId = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString("DeviceId", DeviceId);
        }
    }

    public void RegisterDevice()
    {
        new GSRequest("RegisterDevice").Set("deviceId", DeviceId).Send(null);
    }

    public void SendInvite()
    {
        Application.OpenURL("sms:?body=" + Uri.EscapeDataString(LanguageManager.Instance.GetString("play invitation") + " " +
                                                                LanguageManager.Instance.GetString("download free")));
    }
}
