/*
 * Compares two byte arrays element by element. It returns false at the first length or byte
 * mismatch, and true only when every byte matches.
 */
namespace ObnoRo.Util
{
  using System;

  using Microsoft.VisualBasic;

  public static class ArrayUtil
  {
    public static bool ByteArraysEqual(Byte[] arr, Byte[] brr)
    {
      if (arr.Length != brr.Length)
      {
        return false;
      }
      for(int i = 0; i < arr.Length; i++)
      {
        if (arr[i] != brr[i])
        {
          return false;
        }
      }
      return true;
    }
  }
}
