/*
 * Holds the data for the upgrade validation step. UpgradeValidationMessageDto carries one
 * validation result and the SimpleTimelineDto records it concerns, and UpgradeValidationItem wraps
 * one such message for display. The item maps the message's Message code to a readable title, a
 * longer help text and, for one code, a help URL, packaged as a HelpInfo that a wizard page can
 * pass to ShowInfo.
 */
using System;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation
{
	/// <summary>
	/// Immutable pair of help text and an optional URL; either may be null, and instances compare
	/// by reference because Equals is not overridden.
	/// </summary>
	public class HelpInfo
	{
		public string HelpMessage { get; }
		public string HelpUrl { get; }

		public HelpInfo(string helpMessage, string helpUrl)
		{
			HelpMessage = helpMessage;
			HelpUrl = helpUrl;
		}
	}

	public class UpgradeValidationItem
	{
		public string DisplayName
		{
			// Recomputed on every read from ValidationMessage.Message, so replacing
			// ValidationMessage changes it; a null ValidationMessage makes this getter throw.
			get { return TransformMessage(ValidationMessage.Message); }
		}

		public HelpInfo Help
		{
			// Builds a new HelpInfo on each read, so two reads never return the same instance.
			get { return new HelpInfo(GetHelpMessage(ValidationMessage.Message), GetHelpUrl(ValidationMessage.Message)); }
		}

		public UpgradeValidationMessageDto ValidationMessage { get; set; }

		public UpgradeValidationItem(UpgradeValidationMessageDto message)
		{
			ValidationMessage = message;
		}

		/// <summary>
		/// The three lookups below key on the same literal strings and must stay in step. Unknown
		/// codes, including a null Message, fall to default and are shown unchanged:
		/// "DuplicateTimeline" becomes "Duplicate timelines have been found", while "Disk full"
		/// stays "Disk full".
		/// </summary>
		string TransformMessage(string validationMessage)
		{
			switch (validationMessage)
			{
				case "DuplicateTimeline":
					return "Duplicate timelines have been found";
				case "TimelineWithoutKey":
					return "Timelines without keys have been found";
				case "TimelineWithInvalidType":
					return "Timelines with invalid schemas have been found";
				case "TimelineWithInvalidClientVersion":
					return "Timelines from old client versions have been found";
				case "Error: Source database version not supported.":
					return "Source database version not supported.";
				default:
					return validationMessage;
			}
		}

		/// <summary>
		/// Returns null for any code without specific guidance, so the resulting HelpInfo can carry
		/// a null HelpMessage.
		/// </summary>
		string GetHelpMessage(string validationMessage)
		{
			switch (validationMessage)
			{
				case "DuplicateTimeline":
					return
						"You need to delete duplicate timelines from the old server.";
				case "TimelineWithoutKey":
					return
						"Timelines that have been updated from old ManicTime client versions, do not have keys.\n\n" +
						"Random key will be generated for each timeline during upgrade.\n"+
						"Timelines with random keys will not be updatable after upgrade.\n\n"+
						"If you need timeline to still be updatable after upgrade, you need to upgrade ManicTime client to version 3.2 or later.\n\n" +
						"If you do this before upgrade, timeline will get new key and will be updatable after upgrade.\n\n" +
						"If you do this after upgrade, client will republish timeline with new key and keep old timeline on the server. You will need to manually delete old timeline from the server.";
				case "TimelineWithInvalidType":
					return "Timelines with invalid schemas will not be upgraded.";
				case "TimelineWithInvalidClientVersion":
					return
						"Only ManicTime client versions 3.2 or later are supported by the new server.\n" +
						"Timelines will still be upgraded but you will need to upgrade ManicTime client in order to update timelines after upgrade.";
				case "Error: Source database version not supported.":
					return
						"The version you have installed is too old and can't be upgraded. \n" +
						"You first need to upgrade to v3.1, then you can upgrade to the latest version.";
				default:
					return null;
			}
		}

		/// <summary>
		/// Only the unsupported-source-version error has a URL; every other code yields a null
		/// HelpUrl.
		/// </summary>
		string GetHelpUrl(string validationMessage)
		{
			switch (validationMessage)
			{
				case "Error: Source database version not supported.":
					return "http://www.vendor.example/links/1/upgradeserverv1tov2";
				default:
					return null;
			}
		}
	}

	public class UpgradeValidationMessageDto
	{
		/// <summary>
		/// UpgradeValidationItem matches Message against short codes such as DuplicateTimeline as
		/// well as a full error sentence.
		/// </summary>
		public ValidationMessageType MessageType { get; set; }

		public string Message { get; set; }

		public SimpleTimelineDto[] Timelines { get; set; }
	}

	public class SimpleTimelineDto
	{
		public string TimelineKey { get; set; }

		public int TimelineId { get; set; }

		public string DeviceName { get; set; }
		public string Owner { get; set; }
		public string Schema { get; set; }

		public string GenericType { get; set; }

		public DateTime UpdatedUtcTime { get; set; }

		public string Version { get; set; }
	}
}
