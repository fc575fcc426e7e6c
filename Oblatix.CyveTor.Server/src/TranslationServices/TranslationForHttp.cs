/*
 * Pairs a quoted ETag with the UTF-8 JSON body, so the payload built once in Translation.Create
 * can be served as is.
 */
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.TranslationServices;

public class TranslationForHttp
{
  public string ETag { get; }

  public FileContentResult Content { get; }
  
  public TranslationForHttp(string etag, FileContentResult content)
  {
    ETag = etag;
    Content = content;
  }
}
