/*
 * Field search carrying a begin date and an end date for FieldName.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IDateRangeFieldSearch : IMongoFieldSearch
    {
        DateTime BeginDate { get; set; }
        DateTime EndDate { get; set; }
    }
}
