/*
 * An exception whose only addition to Exception is a constructor that takes a message.
 */
using System;

namespace SharedLogicUtils.Loading
{
    public class DataSourceUnavailableException : Exception
    {
        public DataSourceUnavailableException(string message) : base(message)
        {
        }
    }
}
