/*
 * Three lists of field names that LoadResult reports as missing key, target or source fields of
 * one mapping.
 */
using System;
using System.Collections.Generic;

namespace DaltaLio.Engine.Documents
{
    public class BadTableMappingReport
    {
        public List<String> targetKeyFields = new List<string>();
        public List<String> sourceFields = new List<string>();
        public List<String> targetFields = new List<string>();
    }
}
