/*
 * Orders FileInfo objects by creation time, earliest first, for non-generic sorts; passing
 * anything that is not a FileInfo makes the cast throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace GalraNo.Faxing.FaxInterface
{
    public class CompareFilesByDateCreated : IComparer
    {
        #region IComparer Members

        public int Compare(object x, object y)
        {
            FileInfo fiX = (FileInfo)x;
            FileInfo fiY = (FileInfo)y;
            return DateTime.Compare(fiX.CreationTime, fiY.CreationTime);
        }

        #endregion
    }
}
