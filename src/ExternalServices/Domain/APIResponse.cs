/*
 * Generic response wrapper carrying a typed Dados payload alongside a Success flag, Message and
 * Details text.
 */
using System;
using RestSharp;
using Newtonsoft.Json;
using ServiceStack.Text;

namespace Faturacao.ExternalServices.Domain
{
    public class APIResponse<T>
    {
        public T Dados { get; set; }

        public bool Success { get; set; }
        public String Message { get; set; }

        public String Details {get;set;}

    }
}
