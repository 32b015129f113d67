// Stand-in for the platform's factory of evaluable query expressions over one data dictionary.
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Base.Repository.Query
{
    public class DataQueryExpressionFactory : QueryExpressionFactory
    {
        public DataQueryExpressionFactory(IDataDictionary dictionary)
        {
            Dictionary = dictionary;
        }

        public IDataDictionary Dictionary { get; private set; }
    }
}
