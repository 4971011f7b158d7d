/*
 * Exit-notification delegates in two namespaces, plus a handler that receives an app service
 * request with one parameter.
 */
using System;

namespace AppService
{
    public delegate void AppExitHandleDelegate();
    public delegate void RequestHandler(Windows.ApplicationModel.AppService.AppServiceRequest request, Object parameter);
}

namespace GarneVel.DeployAssistant.IPC
{
    public delegate void AppExitHandleDelegate();
}
