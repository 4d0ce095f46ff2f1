/*
 * Plain data holder: a required Data date plus nullable IdAluno and IdTipoFalta.
 */
using System;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class SumarioFaltaHelper
    {
        public DateTime Data { get; set; }

        public int? IdAluno { get; set; }

        public int? IdTipoFalta { get; set; }
    }
}
