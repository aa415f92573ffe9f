/*
 * Contract that applies a DataView<T> to a collection of T items.
 */
using System.Collections.Generic;
using ObbenixRest.Models;

namespace IxvaLia.Services
{
    public interface IFilterService
    {
        void ApplyDataView<T>(DataView<T> dataView, IEnumerable<T> collection);
    }
}
