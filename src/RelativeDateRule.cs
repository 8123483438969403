/*
 * Works out a deadline as the end of a day plus day, month and year offsets. The base is the end
 * of today, or the end of the day an expression yields. A result earlier than the end of today is
 * rejected with an exception.
 */
using System;
using MelnoTec.Common.Expression;

internal sealed class RelativeDateRule {
	private string expression;

	private int dayOffset;

	private int monthOffset;

	private int yearOffset;

	public RelativeDateRule()
	{
	}

	public string GetExpression()
	{
		return expression;
	}

	public void SetExpression(string value)
	{
		expression = value;
	}

	public int GetDayOffset()
	{
		return dayOffset;
	}

	public void SetDayOffset(int value)
	{
		dayOffset = value;
	}

	public int GetMonthOffset()
	{
		return monthOffset;
	}

	public void SetMonthOffset(int value)
	{
		monthOffset = value;
	}

	public int GetYearOffset()
	{
		return yearOffset;
	}

	public void SetYearOffset(int value)
	{
		yearOffset = value;
	}

	internal DateTime ResolveDate(EvaluationVars testCase)
	{
		DateTime now = DateTime.Now;
		now = now.Date;
		now = now.AddDays(1.0);
		// endTime is one second before tomorrow's midnight, the last second of today in local
		// time.
		DateTime endTime = now.AddSeconds(-1.0);
		DateTime dateTime;
		if (string.IsNullOrEmpty(this.GetExpression())) {
			dateTime = endTime;
		} else {
			// The processed expression is parsed with the current culture, and text that cannot be
			// parsed throws. Only the date part is kept, moved to that day's last second.
			dateTime = DateTime.Parse(ExpressionProcessing.Process(this.GetExpression(), testCase));
			now = dateTime.Date;
			now = now.AddDays(1.0);
			dateTime = now.AddSeconds(-1.0);
		}
		// Offsets are applied days first, then months, then years; changing this order can change
		// the result at month ends.
		now = dateTime.AddDays(this.GetDayOffset());
		now = now.AddMonths(this.GetMonthOffset());
		DateTime result = now.AddYears(this.GetYearOffset());
		// With no expression and zero offsets the result equals endTime and passes, while a day
		// offset of -1 throws.
		if (result < endTime) {
			throw new Exception(string.Format(ResourceText.GetString(1072002310), endTime));
		}
		return result;
	}
}
