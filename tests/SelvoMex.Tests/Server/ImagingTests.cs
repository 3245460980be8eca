/*
 * Drives the patient imaging endpoints on a server that has file storage, building real PNG and
 * JPEG bytes with ImageSharp so uploads pass the server's image checks. Import posts raw bytes
 * with the type, capture date and optional tooth, consultation and notes in the query string;
 * Imported unwraps the imported row, and Said yields text that begins with the status code. The
 * tests cover duplicate detection, gallery filters, thumbnails served after their folder is
 * deleted, soft delete and restore, and refusals that leave nothing stored for the patient.
 * Patient 10 and its consultation come from seeded data.
 */
using System.Net;
using System.Net.Http.Json;
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using static SelvoMex.Tests.Server.Replies;

namespace SelvoMex.Tests.Server;

/// <summary>Patient imaging (M11): import, gallery, files, metadata, delete and restore.</summary>
public sealed class ImagingTests(StorageServerFixture server) : IClassFixture<StorageServerFixture>
{
    private const int ConsultationOfPatient10 = 1; // seeded: patient 10's consultation (with acts)

    /// <summary>
    /// An 800×600 image in one colour; shade sets the red channel, so calls with different shades
    /// give different bytes while equal shades give the same bytes.
    /// </summary>
    private static byte[] Picture(bool jpeg, byte shade)
    {
        using var image = new Image<Rgba32>(800, 600, new Rgba32(shade, 90, 160));
        using var stream = new MemoryStream();
        if (jpeg) image.SaveAsJpeg(stream); else image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The body is the raw bytes with no content type; the default query is a panoramic dated
    /// 2026-03-02.
    /// </summary>
    private static Task<HttpResponseMessage> Import(HttpClient client, int patientId, byte[] content, string query = "type=Panoramic&capturedDate=2026-03-02") =>
        client.PostAsync($"/api/patients/{patientId}/images?{query}", new ByteArrayContent(content));

    private static async Task<PatientImageRowDto> Imported(Task<HttpResponseMessage> import) =>
        (await Read<ImportPatientImageResultDto>(import)).Image;

    [Fact]
    public async Task Import_a_png_and_a_jpeg_for_a_patient()
    {
        var client = await server.SignInAsync();
        var png = Picture(jpeg: false, 10);
        var image = await Imported(Import(client, 10, png, "type=Retroalveolar&capturedDate=2026-03-02&toothNumber=36"));
        Assert.Equal((ImageType.Retroalveolar, 36, png.Length, true), (image.Type, image.ToothNumber!.Value, image.SizeBytes, image.HasThumbnail));
        var jpeg = await Imported(Import(client, 10, Picture(jpeg: true, 10), $"type=Photo&capturedDate=2026-03-03&consultationId={ConsultationOfPatient10}&notes=Avant"));
        Assert.NotNull(jpeg.ConsultationLabel);

        // The same PNG bytes sent again, with a different query, come back marked as a duplicate
        // carrying the first image's id.
        var again = await Read<ImportPatientImageResultDto>(Import(client, 10, png));
        Assert.Equal((true, image.Id), (again.IsDuplicate, again.Image.Id));
    }

    [Fact]
    public async Task Gallery_lists_a_patients_images_and_consultations()
    {
        var client = await server.SignInAsync();
        var patientId = await server.NewPatientAsync(client, "Galerie");
        await Import(client, patientId, Picture(jpeg: false, 20), "type=Panoramic&capturedDate=2026-01-10");
        await Import(client, patientId, Picture(jpeg: true, 20), "type=Photo&capturedDate=2026-02-10");

        var gallery = await client.GetFromJsonAsync<PatientImageListDto>($"/api/patients/{patientId}/images");
        // The photo, imported second and captured a month later, is listed first.
        Assert.Equal([ImageType.Photo, ImageType.Panoramic], gallery!.Rows.Select(r => r.Type));
        var photos = await client.GetFromJsonAsync<PatientImageListDto>($"/api/patients/{patientId}/images?type=Photo&from=2026-02-01");
        // Type and from-date filters together leave only the February photo.
        Assert.Equal(1, photos!.TotalCount);

        var options = await client.GetFromJsonAsync<List<ImagingConsultationOptionDto>>("/api/patients/10/images/consultations");
        Assert.Contains(options!, o => o.Id == ConsultationOfPatient10);
        // An unknown patient gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/patients/999999/images")).StatusCode);
    }

    [Fact]
    public async Task Thumbnail_and_original_come_back()
    {
        var client = await server.SignInAsync();
        var jpeg = Picture(jpeg: true, 30);
        var image = await Imported(Import(client, 10, jpeg));

        var original = await client.GetAsync($"/api/images/{image.Id}/content");
        Assert.Equal("image/jpeg", original.Content.Headers.ContentType!.MediaType);
        Assert.Equal(jpeg, await original.Content.ReadAsByteArrayAsync());

        var thumbnail = await client.GetAsync($"/api/images/{image.Id}/thumbnail");
        Assert.Equal("image/png", thumbnail.Content.Headers.ContentType!.MediaType);
        using var small = Image.Load(await thumbnail.Content.ReadAsByteArrayAsync());
        // The 800×600 source yields a 240×180 thumbnail, keeping the 4:3 ratio.
        Assert.Equal((240, 180), (small.Width, small.Height));

        // With the thumbnail folder deleted from storage, the thumbnail request still answers 200.
        Directory.Delete(Path.Combine(server.Server.Storage, ImagingOptions.ImageFolderName, ImagingOptions.ThumbnailFolderName), recursive: true);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/images/{image.Id}/thumbnail")).StatusCode);
    }

    [Fact]
    public async Task Image_is_updated_deleted_and_restored()
    {
        var client = await server.SignInAsync();
        var image = await Imported(Import(client, 10, Picture(jpeg: false, 40)));

        var row = await Read<PatientImageRowDto>(client.PutAsJsonAsync($"/api/images/{image.Id}",
            new UpdatePatientImageRequest(ImageType.Other, new DateOnly(2026, 4, 1), 11, ConsultationOfPatient10, " Contrôle ")));
        // The notes come back trimmed, and type, date, tooth and consultation are replaced.
        Assert.Equal((ImageType.Other, 11, "Contrôle"), (row.Type, row.ToothNumber!.Value, row.Notes));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/images/{image.Id}")).StatusCode);
        Assert.DoesNotContain((await client.GetFromJsonAsync<PatientImageListDto>("/api/patients/10/images"))!.Rows, r => r.Id == image.Id);
        // A deleted image's content is 404 by default but still readable with deleted=true;
        // deleting it a second time gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/images/{image.Id}/content")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/images/{image.Id}/content?deleted=true")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/images/{image.Id}")).StatusCode);

        // Restore returns the row no longer marked deleted, and it reappears in the gallery.
        Assert.False((await Read<PatientImageRowDto>(client.PostAsync($"/api/images/{image.Id}/restore", null))).IsDeleted);
        Assert.Contains((await client.GetFromJsonAsync<PatientImageListDto>("/api/patients/10/images"))!.Rows, r => r.Id == image.Id);
    }

    [Fact]
    public async Task Import_refuses_what_is_not_an_image_too_large_or_wrongly_described()
    {
        var client = await server.SignInAsync();
        var otherPatient = await server.NewPatientAsync(client, "Refus");
        // Defaults to the patient created in this test, so the final checks can show that nothing
        // was stored for them.
        Task<string> Refused(byte[] content, string query = "type=Photo&capturedDate=2026-03-02", int? patientId = null) =>
            Said(Import(client, patientId ?? otherPatient, content, query));

        // Non-image bytes and an empty body both get ERR-M11-01.
        Assert.Matches("^400 .*ERR-M11-01", await Refused("%PDF-1.7 pas une image"u8.ToArray()));
        Assert.Contains("ERR-M11-01", await Refused([]));
        // One byte over the limit, with a valid PNG at the start, so the size is what makes the
        // server refuse it: ERR-M11-02.
        var tooLarge = new byte[ImagingOptions.MaxImageBytes + 1];
        Picture(jpeg: false, 50).CopyTo(tooLarge, 0);
        Assert.Contains("ERR-M11-02", await Refused(tooLarge));
        var png = Picture(jpeg: false, 60);
        // Tooth 19 is expected to be refused with ERR-M11-03.
        Assert.Contains("ERR-M11-03", await Refused(png, "type=Photo&capturedDate=2026-03-02&toothNumber=19"));
        // The consultation belongs to patient 10, not to this patient: ERR-M11-04.
        Assert.Contains("ERR-M11-04", await Refused(png, $"type=Photo&capturedDate=2026-03-02&consultationId={ConsultationOfPatient10}"));
        Assert.StartsWith("404", await Refused(png, patientId: 999999));
        Assert.Equal(0, (await client.GetFromJsonAsync<PatientImageListDto>($"/api/patients/{otherPatient}/images"))!.TotalCount);
        // The patient folder uses the id padded to 8 digits, so 42 becomes 00000042; it must be
        // missing or hold no files.
        var folder = Path.Combine(server.Server.Storage, "Patients", otherPatient.ToString("D8"));
        Assert.Empty(Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : []);
    }
}
