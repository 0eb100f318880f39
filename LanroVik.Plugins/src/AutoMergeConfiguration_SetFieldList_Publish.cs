/*
 * After a Publish message, reads the text content of the published parameter XML and passes it to
 * a shared helper that rebuilds the exclusion-based preservation lists. Other messages, a missing
 * parameter, or XML with no text content end the plugin without changes.
 */
using LanroVik.Plugins.Common;
using Microsoft.Xrm.Sdk;
using System;
using System.Xml;

namespace LanroVik.Plugins
{
	public class AutoMergeConfiguration_SetFieldList_Publish : IPlugin
	{
		readonly string preImageAlias = "PreImage";

		public AutoMergeConfiguration_SetFieldList_Publish() { }


		public void Execute(IServiceProvider serviceProvider)
		{
			try
			{
				IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
				Entity preImage = context.PreEntityImages != null && context.PreEntityImages.Contains(this.preImageAlias) ? context.PreEntityImages[this.preImageAlias] : null;

				IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
				IOrganizationService service = factory.CreateOrganizationService(context.UserId);

				ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

				if (tracer == null)
				{
					throw new InvalidPluginExecutionException("Failed to retrieve the tracing service.");
				}

				// Any message other than Publish returns before the parameters are read.
				if (context.MessageName != "Publish") return;


				if (context.InputParameters.Contains("ParameterXml"))
				{
					string parameters = (string)context.InputParameters["ParameterXml"];

					XmlDocument parameterDoc = new XmlDocument();
					// Setting the resolver to null stops LoadXml from fetching external DTDs or
					// entities while parsing.
					parameterDoc.XmlResolver = null;
					parameterDoc.LoadXml(parameters);

					// InnerText joins every text node in the document into one string, which is
					// the only value passed to the helper.
					var _parameters = parameterDoc.InnerText;

					if (!string.IsNullOrEmpty(_parameters))
					{
						Methods methods = new Methods(service);
						methods.SetPreservationFieldListByExlutionListForPublishall(_parameters);
					}

				}
			}
			catch (InvalidPluginExecutionException ex)
			{
				// Both handlers wrap the caught exception in a new InvalidPluginExecutionException
				// that keeps its message and sets the original as the inner exception.
				throw new InvalidPluginExecutionException(ex.Message, ex);
			}
			catch (Exception ex)
			{
				throw new InvalidPluginExecutionException(ex.Message, ex);
			}
		}
	}
}
