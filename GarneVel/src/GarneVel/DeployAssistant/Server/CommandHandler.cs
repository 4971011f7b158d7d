/*
 * Signature for handlers that take a payload and may stream progress responses.
 */
using Evritra.VantageService.Utilities.Contract;
using System;

namespace GarneVel.DeployAssistant.Server
{
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
}
