/*
 * Takes a sequence of import items and yields failure records from running them through the
 * filter.
 */
using System.Collections.Generic;

internal interface IFilterPipeline
{
	IEnumerable<IFailureInfo> Filter(IEnumerable<ImportItem2> files);
}
