/*
 * Uploads a video using six command-line arguments, prints titles, percentages and then the URL or
 * error, and blocks until it finishes.
 */
using System;
using System.Threading;
using FaceBookUpload;

var finished = new ManualResetEvent(false);
var api = new FaceBookApi(args[0], args[1], args[2], args[3], args[4], args[5]);
api.OnTitleChange += Console.WriteLine;
api.OnProgress += value => Console.WriteLine(value + "%");
api.OnFinished += (error, videoUrl) =>
{
    Console.WriteLine(error == "" ? videoUrl : error);
    finished.Set();
};
api.StartUpload();
finished.WaitOne();
