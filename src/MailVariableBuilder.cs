/*
 * Turns a parsed MIME message into a set of expression variables. It fills the subject, the
 * message date, the sent date, sender and recipient lists, attachment names and a has-attachments
 * flag. CreateMessageVariables is the only entry point. It calls TryGetSentDate for a header date
 * and the two private helpers for every address list and the attachment list. The helpers write
 * into the same EvaluationVars instance, so keys built from the same prefix and suffix overwrite
 * each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common.Expression;

internal static class MailVariableBuilder {
	internal static MelnoTec.Common.Expression.EvaluationVars CreateMessageVariables(MimeKit.MimeMessage message) {
		MelnoTec.Common.Expression.EvaluationVars evaluationVars = new MelnoTec.Common.Expression.EvaluationVars();
		// An empty or missing subject is stored as an empty string, so the variable always exists;
		// any other subject has its control characters stripped.
		if (string.IsNullOrEmpty(message.Subject))
			evaluationVars.Add(ResourceText.GetString(1071985598), string.Empty);
		else
			evaluationVars.Add(ResourceText.GetString(1071985598), NameValuePair.StripControlChars(message.Subject));
		DateTime date;
		// DateTimeOffset.DateTime drops the offset and keeps the clock time as written in the
		// header, without converting it to local or UTC time.
		date = message.Date.DateTime;
		evaluationVars.Add(ResourceText.GetString(1071985613), date.ToString(ResourceText.GetString(1071985629)));
		// The same date is stored twice, once as a formatted string and once as a DateTime value
		// for comparisons.
		evaluationVars.Add(ResourceText.GetString(1071985635), date);
		DateTime dateTime;
		// When the header date parses, it fills both pairs of sent-date variables; otherwise the
		// second pair falls back to the message date, so that pair is always present.
		if (MailVariableBuilder.TryGetSentDate(message.Headers, out dateTime)) {
			evaluationVars.Add(ResourceText.GetString(1071985160), dateTime.ToString(ResourceText.GetString(1071985629)));
			evaluationVars.Add(ResourceText.GetString(1071985172), dateTime);
			evaluationVars.Add(ResourceText.GetString(1071985209), dateTime.ToString(ResourceText.GetString(1071985629)));
			evaluationVars.Add(ResourceText.GetString(1071985225), dateTime);
		} else {
			evaluationVars.Add(ResourceText.GetString(1071985209), date.ToString(ResourceText.GetString(1071985629)));
			evaluationVars.Add(ResourceText.GetString(1071985225), date);
		}
		// The sender gets one variant with empty suffix and separator; To, Cc and Bcc each get
		// three variants that differ in key suffix and join separator.
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985262), string.Empty, message.From, string.Empty);
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985278), string.Empty, message.To, ResourceText.GetString(1071986202));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985278), ResourceText.GetString(1071985264), message.To, ResourceText.GetString(1071985285));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985278), ResourceText.GetString(1071985309), message.To, ResourceText.GetString(1071987612));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985324), string.Empty, message.Cc, ResourceText.GetString(1071986202));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985324), ResourceText.GetString(1071985264), message.Cc, ResourceText.GetString(1071985285));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985324), ResourceText.GetString(1071985309), message.Cc, ResourceText.GetString(1071987612));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985342), string.Empty, message.Bcc, ResourceText.GetString(1071986202));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985342), ResourceText.GetString(1071985264), message.Bcc, ResourceText.GetString(1071985285));
		MailVariableBuilder.AddAddressVariables(evaluationVars, ResourceText.GetString(1071985342), ResourceText.GetString(1071985309), message.Bcc, ResourceText.GetString(1071987612));
		MailVariableBuilder.AddAttachmentVariables(evaluationVars, ResourceText.GetString(1071985329), string.Empty, message.Attachments, ResourceText.GetString(1071986202));
		MailVariableBuilder.AddAttachmentVariables(evaluationVars, ResourceText.GetString(1071985329), ResourceText.GetString(1071985264), message.Attachments, ResourceText.GetString(1071985285));
		MailVariableBuilder.AddAttachmentVariables(evaluationVars, ResourceText.GetString(1071985329), ResourceText.GetString(1071985309), message.Attachments, ResourceText.GetString(1071987612));
		// A null or empty attachment list both give false.
		bool flag = message.Attachments != null && message.Attachments.Count<MimeKit.MimeEntity>() > 0;
		evaluationVars.Add(ResourceText.GetString(1071985368), !flag ? ResourceText.GetString(1071985407) : ResourceText.GetString(1071985399));
		evaluationVars.Add(ResourceText.GetString(1071983887), flag);
		return evaluationVars;
	}

	/// <summary>
	/// Finds the first header with id 91 and splits its value on semicolons. It returns the first
	/// piece that MimeKit can parse as a date, and any exception is swallowed, so a bad header just
	/// yields false with dateSent left at DateTime.MinValue.
	/// </summary>
	private static bool TryGetSentDate(MimeKit.HeaderList headers, out DateTime dateSent) {
		dateSent = DateTime.MinValue;
		MimeKit.Header header = headers.FirstOrDefault<MimeKit.Header>(h => h.Id == (MimeKit.HeaderId)91);
		if (header != null) {
			try {
				foreach (string s in header.Value.Split(new char[1] {
				  ';'
				})) {
					DateTimeOffset result;
					if (MimeKit.Utils.DateUtils.TryParse(s, out result)) {
						dateSent = result.DateTime;
						return true;
					}
				}
			} catch {
			}
		}
		return false;
	}

	private static void AddAddressVariables(
	  MelnoTec.Common.Expression.EvaluationVars testCase,
	  string prefix,
	  string var,
	  MimeKit.InternetAddressList addresses,
	  string separator) {
		// All three keys are reset to empty first, so they exist even when the list is null or has
		// no mailboxes.
		testCase[prefix + ResourceText.GetString(1071983919) + var] = string.Empty;
		testCase[prefix + ResourceText.GetString(1071983907) + var] = string.Empty;
		testCase[prefix + ResourceText.GetString(1071983927) + var] = string.Empty;
		if (addresses == null)
			return;
		// Only MailboxAddress entries are kept, so group addresses in the list are skipped.
		MimeKit.MailboxAddress[] array = addresses.OfType<MimeKit.MailboxAddress>().ToArray<MimeKit.MailboxAddress>();
		if (array.Length == 0)
			return;
		// Uses the display name when it is not blank, otherwise the address. For example, one
		// named mailbox and one unnamed mailbox give the name, the separator, then the bare
		// address.
		testCase[prefix + ResourceText.GetString(1071983919) + var] = NameValuePair.StripControlChars(string.Join(separator, array.Select<MimeKit.MailboxAddress, string>(m => !string.IsNullOrWhiteSpace(m.Name) ? m.Name : m.Address)));
		testCase[prefix + ResourceText.GetString(1071983907) + var] = NameValuePair.StripControlChars(string.Join(separator, array.Select<MimeKit.MailboxAddress, string>(m => m.Address)));
		// Named mailboxes wrap the address between two resource strings after the name; unnamed
		// ones contribute the bare address.
		testCase[prefix + ResourceText.GetString(1071983927) + var] = NameValuePair.StripControlChars(string.Join(separator, array.Select<MimeKit.MailboxAddress, string>(m => !string.IsNullOrWhiteSpace(m.Name) ? m.Name + ResourceText.GetString(1071985553) + m.Address + ResourceText.GetString(1071985574) : m.Address)));
	}

	private static void AddAttachmentVariables(
	  MelnoTec.Common.Expression.EvaluationVars testCase,
	  string prefix,
	  string var,
	  IEnumerable<MimeKit.MimeEntity> entities,
	  string separator) {
		// Reset first so the key exists even with no attachments.
		testCase[prefix + var] = string.Empty;
		if (entities == null)
			return;
		// Only entities flagged as attachments that are also MimePart instances count; a null
		// FileName joins as an empty entry.
		MimeKit.MimePart[] array = entities.Where<MimeKit.MimeEntity>(a => a.IsAttachment).OfType<MimeKit.MimePart>().ToArray<MimeKit.MimePart>();
		if (array.Length == 0)
			return;
		testCase[prefix + var] = NameValuePair.StripControlChars(string.Join(separator, array.Select<MimeKit.MimePart, string>(a => a.FileName)));
	}
}
