using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.CloudConnector.Http
{
    [System.CodeDom.Compiler.GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    internal class CloudConnectorHttpHandler : HttpHandler<ICloudConnectorWebService>
    {
        public CloudConnectorHttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, ICloudConnectorWebService target)
            : base(messageService, workSubscriber, instanceSubscriber, target)
        {

        }
    }
}
