/*
 * Filter pipeline that can also list its names as strings.
 */
using System.Collections.Generic;

internal interface INameSource : IFilterPipeline
{
	IEnumerable<string> GetNames();
}
