/*
 * Adds the list of returned files to a command result; the list starts empty, so callers can add
 * to it directly.
 */
using System.Collections.Generic;

namespace SelviRel
{
    public class BCResponse : BCResult, IBCResponse
    {
        private List<IBCContentFile> _filesList = new List<IBCContentFile>();
        public List<IBCContentFile> ResponseContent
        {
            get { return _filesList; }
            set { _filesList = value; }
        }
    }
}
